// Part of the engine stand-in, and not of Unity's API: the host's side, which Unity does itself.
// It runs the scene that the program builds with GameObject.AddComponent: one frame at a time, then quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        static List<Component> s_components = new List<Component>();
        static List<IEnumerator> s_coroutines = new List<IEnumerator>();

        internal static void Add(Component component)
        {
            s_components.Add(component);
            Invoke(component, "Awake");
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            if (Step(routine))
            {
                s_coroutines.Add(routine);
            }
        }

        /// <summary>
        /// One frame: Start for each new behaviour, then Update, then the coroutines that were waiting
        /// when the frame began, then animation time moves on by deltaTime seconds.
        /// </summary>
        public static void Frame(float deltaTime = 0.1f)
        {
            Component[] components = s_components.FindAll(c => !c.m_destroyed).ToArray();
            IEnumerator[] routines = s_coroutines.ToArray();
            foreach (Component c in components)
            {
                MonoBehaviour behaviour = c as MonoBehaviour;
                if (behaviour != null && !behaviour.m_started)
                {
                    behaviour.m_started = true;
                    Invoke(behaviour, "Start");
                }
            }
            foreach (Component c in components)
            {
                if (c is MonoBehaviour)
                {
                    Invoke(c, "Update");
                }
            }
            foreach (IEnumerator routine in routines)
            {
                if (!Step(routine))
                {
                    s_coroutines.Remove(routine);
                }
            }
            foreach (Component c in components)
            {
                Animation animation = c as Animation;
                if (animation != null)
                {
                    animation.Step(deltaTime);
                }
            }
        }

        /// <summary>Sends OnApplicationQuit to every behaviour, then ends the scene and its coroutines.</summary>
        public static void Quit()
        {
            foreach (Component c in s_components)
            {
                if (c is MonoBehaviour)
                {
                    Invoke(c, "OnApplicationQuit");
                }
            }
            s_components.Clear();
            s_coroutines.Clear();
        }

        // As in Unity, an exception in a script is logged and the script goes on with its next call.
        internal static void Invoke(object target, string method)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                if (info != null)
                {
                    info.Invoke(target, null);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        static bool Step(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }
    }
}

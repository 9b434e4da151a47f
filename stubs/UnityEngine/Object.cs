// Stand-in for Unity's UnityEngine: Object, GameObject and the component classes, written from the
// calls that the game's scripts make. It is not Unity; Host.cs does the engine's part of running them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public string name { get; set; }

        // As in Unity, an object that was destroyed or freed compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = !ReferenceEquals(a, null) && !a.m_destroyed;
            bool bLive = !ReferenceEquals(b, null) && !b.m_destroyed;
            return aLive || bLive ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // Only GameObjects are instantiated; a prefab here holds no components to copy.
        public static Object Instantiate(Object original)
        {
            return new GameObject(((GameObject)original).name + "(Clone)");
        }

        public static void Destroy(Object obj)
        {
            obj.m_destroyed = true;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.m_components.ForEach(c => c.m_destroyed = true);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
        }

        public Transform transform { get; private set; }

        public Animation animation
        {
            get { return GetComponent<Animation>(); }
        }

        /// <summary>Adds the component to the running scene; its Awake runs at once.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            m_components.Add(component);
            Host.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)m_components.Find(c => c is T);
        }

        /// <summary>Calls the named method, whatever its access, on each component that has it.</summary>
        public void SendMessage(string methodName, SendMessageOptions options)
        {
            foreach (Component c in m_components.ToArray())
            {
                Host.Invoke(c, methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public Animation animation
        {
            get { return gameObject.animation; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        /// <summary>Runs the first step at once; after each yield it goes on in the next frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Host.StartCoroutine(routine);
        }
    }
}

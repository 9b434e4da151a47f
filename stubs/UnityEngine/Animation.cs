// Stand-in for Unity's UnityEngine: Animation and AnimationState. The host adds named clips with
// AddClip; the first clip added plays at once, as Unity's "play automatically" does.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationState
    {
        internal float m_length;
        internal bool m_loop;
        internal bool m_playing;
        internal float m_time;

        public string name { get; internal set; }

        /// <summary>Time over length: a looping clip's goes one past 1 for each loop.</summary>
        public float normalizedTime
        {
            get { return m_time / m_length; }
        }
    }

    public class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> m_states = new List<AnimationState>();

        public void AddClip(string name, float length, bool loop)
        {
            m_states.Add(new AnimationState { name = name, m_length = length, m_loop = loop });
            if (m_states.Count == 1)
            {
                Play(name);
            }
        }

        public AnimationState this[string name]
        {
            get { return m_states.Find(s => s.name == name); }
        }

        public bool isPlaying
        {
            get { return m_states.Exists(s => s.m_playing); }
        }

        public bool IsPlaying(string name)
        {
            return this[name].m_playing;
        }

        /// <summary>Stops the other clips and plays this one from its start.</summary>
        public void Play(string animation)
        {
            foreach (AnimationState state in m_states)
            {
                state.m_playing = state.name == animation;
                state.m_time = 0;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_states.GetEnumerator();
        }

        // A clip that plays once stops at its end.
        internal void Step(float deltaTime)
        {
            foreach (AnimationState state in m_states.FindAll(s => s.m_playing))
            {
                state.m_time += deltaTime;
                if (!state.m_loop && state.m_time >= state.m_length)
                {
                    state.m_time = state.m_length;
                    state.m_playing = false;
                }
            }
        }
    }
}

/*
 * Gathers every clip on the object's Animation component and, if there are at least two, runs a
 * coroutine that treats the first clip as a looping idle. Each time the idle's whole loop count
 * changes, a percentage roll may start one of the other clips. Once that clip stops playing, the
 * idle plays again.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu("Idol/Util/Animation Fidgeter")]
public class CAnimationFidgeter : MonoBehaviour
{
    Animation           m_compAnims                     = null;
    List<string>        m_animNames                     = null;

    int                 m_lastAnimLoopCount             = 0;

    int                 m_currAnimIndex                 = 0;

    public int          m_fidgetChance;                       // Percentage probability that a fidget animation plays at the end of each loop

    void Start()
    {
        m_compAnims = transform.GetComponent<Animation>();
        if(m_compAnims != null)
        {
            m_animNames = new List<string>();
            // Enumeration order sets the indices, so the first clip found becomes the idle that
            // the coroutine watches.
            foreach(AnimationState animState in m_compAnims)
            {
                m_animNames.Add(animState.name);
            }
        }

        m_lastAnimLoopCount = 0;
        m_currAnimIndex = 0;

        if(m_animNames != null && m_animNames.Count > 1)
        {
            StartCoroutine(CR_Fidgiter());
        }
    }

    protected IEnumerator CR_Fidgiter()
    {
        // Wait for the first loop
        while((int)animation[m_animNames[0]].normalizedTime == 0)
        {
            yield return null;
        }

        int loops = 0;

        while(true)
        {
            // The integer part of normalizedTime counts completed loops; for example, 2.3 gives 2.
            loops = (int)animation[m_animNames[0]].normalizedTime;
            if(loops != m_lastAnimLoopCount)
            {
                if(loops != 0 && m_currAnimIndex == 0)
                {
                    // The integer Range returns 0 to 99, so a chance of 25 fires on 25 of the 100
                    // values. A chance of 0 never fires, and 100 or more always fires.
                    int randomValue = UnityEngine.Random.Range(0, 100);
                    if(randomValue < m_fidgetChance)
                    {
                        PlayAnim(SyncedRandom.Range(1, m_animNames.Count));
                        yield return null; // Skip a frame
                    }
                }
                m_lastAnimLoopCount = loops;
            }

            if(m_currAnimIndex != 0 && animation.isPlaying == false)
            {
                PlayAnim(0);
            }

            yield return null; // Continue
        }
    }

    void PlayAnim(int index)
    {
        m_currAnimIndex = index;
        animation.Play(m_animNames[m_currAnimIndex]);
    }
}

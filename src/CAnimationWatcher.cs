/*
 * Invokes the assigned callback on every frame in which the object's Animation component exists
 * and is not playing, so it fires repeatedly rather than once.
 */
using UnityEngine;

public class CAnimationWatcher : MonoBehaviour
{
    public delegate void AnimFinished();
    public AnimFinished m_callback;

    void Update()
    {
        if(gameObject.animation != null)
        {
            if(gameObject.animation.isPlaying == false)
            {
                if(m_callback != null)
                {
                    m_callback();
                }
            }
        }
    }
}

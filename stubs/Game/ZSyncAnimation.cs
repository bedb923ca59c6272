// Stand-in for the game's own assembly: ZSyncAnimation (animator parameters shared over the network).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    public void Awake()
    {
        if (m_animator == null)
        {
            m_animator = GetComponentInChildren<Animator>();
        }
    }

    /// <summary>
    /// Only the local animator is set here; the game's class also shares the value with the other
    /// peers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        if (m_animator != null)
        {
            m_animator.SetTrigger(name);
        }
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null)
        {
            m_animator.SetBool(name, value);
        }
    }

    public void SetFloat(string name, float value)
    {
        if (m_animator != null)
        {
            m_animator.SetFloat(name, value);
        }
    }
}

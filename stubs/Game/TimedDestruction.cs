// Stand-in for the game's own assembly: TimedDestruction (it destroys its object after m_timeout seconds).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Awake()
    {
        Invoke("DestroyNow", m_timeout);
    }

    private void DestroyNow()
    {
        UnityEngine.Object.Destroy(gameObject);
    }
}

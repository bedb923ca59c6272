// Stand-in for the Unity engine: Behaviour (enabled flag; OnEnable/OnDisable on change).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (this is MonoBehaviour mb && !m_destroyed && mb.m_awoken && gameObject.activeInHierarchy)
                {
                    Lifecycle.Call(mb, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => !m_destroyed && m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}

// Stand-in for the game's own assembly: KeyHints, the key hints shown at the screen's edge. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_buildHints;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        UpdateHints();
    }

    private void UpdateHints()
    {
    }
}

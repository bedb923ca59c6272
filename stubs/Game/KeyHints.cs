// Stand-in for the game's own assembly: KeyHints, the key hints shown at the screen's edge. Nothing is drawn.
// Unless set up otherwise, Awake builds the build mode's hints as plain rows, each a key icon and a "Text" label.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_buildHints;

    private void Awake()
    {
        instance = this;
        if (m_buildHints == null)
        {
            m_buildHints = new GameObject("BuildHints", typeof(RectTransform));
            m_buildHints.transform.SetParent(transform, false);
            foreach (string hint in new[] { "place", "remove", "rotate" })
            {
                var row = new GameObject(hint, typeof(RectTransform));
                row.transform.SetParent(m_buildHints.transform, false);
                new GameObject("key_bkg", typeof(RectTransform)).AddComponent<Image>().transform.SetParent(row.transform, false);
                TMP_Text text = new GameObject("Text", typeof(RectTransform)).AddComponent<TMP_Text>();
                text.transform.SetParent(row.transform, false);
                text.text = "$hud_" + hint;
            }
        }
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

// Stand-in for the game's own assembly: UITooltip. Holds the topic and text it would show.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    private RectTransform m_anchor;
    private Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

// Stand-in for the game's own assembly: Chat. Chat lines and the text shown over speakers go to standard output.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Chat : Terminal
{
    public static Chat instance;

    // The text each speaker shows right now.
    private readonly Dictionary<GameObject, string> m_npcTexts = new Dictionary<GameObject, string>();

    protected override string OutputPrefix => "[chat] ";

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

    /// <summary>
    /// Offset, cull distance, ttl and size are ignored, so nothing expires; the game's chat floats
    /// the text over the speaker until ttl runs out.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        string shown = Localize(text);
        if (talker != null)
        {
            m_npcTexts[talker] = shown;
        }
        string who = Localize(topic);
        AddString(string.IsNullOrEmpty(who) ? shown : who + ": " + shown);
    }

    public void ClearNpcText(GameObject talker)
    {
        if (talker != null)
        {
            m_npcTexts.Remove(talker);
        }
    }

    public void AddString(string user, string text, Talker.Type type, bool timestamp)
    {
        string who = Localize(user);
        AddString(string.IsNullOrEmpty(who) ? Localize(text) : who + ": " + Localize(text));
    }

    private static string Localize(string text)
    {
        return Localization.instance != null ? Localization.instance.Localize(text ?? "") : text ?? "";
    }
}

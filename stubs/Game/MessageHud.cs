// Stand-in for the game's own assembly: MessageHud. Messages are localized and written to standard output.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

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

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1)
        {
            shown += " x" + amount;
        }
        // Type and icon are ignored here; the game places messages by type with icons.
        System.Console.WriteLine("[hud] " + shown);
    }
}

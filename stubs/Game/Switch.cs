// Stand-in for the game's own assembly: Switch. Using it calls m_onUse; hovering asks m_onHover.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_name = "";
    public string m_hoverText = "";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        // Held use is always refused here; the game's Switch can repeat a held use at a set
        // interval.
        return m_onUse != null && m_onUse(this, user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_onUse != null && m_onUse(this, user, item);
    }

    public string GetHoverText()
    {
        return m_onHover != null ? m_onHover() : m_hoverText;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

// Stand-in for the game's own assembly: GuiBar, a bar of the HUD (Hud.m_mountStaminaBar; the plugin finds it by
// name and sets its value and colour). Added by the ui helper until the owner's version lands.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GuiBar : MonoBehaviour
{
    private float m_value;
    private Color m_color = Color.white;

    public void SetValue(float value)
    {
        m_value = value;
    }

    public void SetColor(Color color)
    {
        m_color = color;
    }
}

// Stand-in for the game's own assembly: HoverText (a plain hover text).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_text;
    }

    public string GetHoverName()
    {
        return m_text;
    }
}

// Stand-in for the game's own assembly: Hoverable.
using System;
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText()
    {
        return "";
    }

    string GetHoverName()
    {
        return "";
    }
}

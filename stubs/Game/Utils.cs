// Stand-in for the game's own assembly: Utils.
using System;
using UnityEngine;

public static partial class Utils
{
    // "Name(Clone)" and "Name (1)" give "Name".
    public static string GetPrefabName(string name)
    {
        if (name == null)
        {
            return null;
        }
        int paren = name.IndexOf('(');
        return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        return gameObject != null ? GetPrefabName(gameObject.name) : null;
    }
}

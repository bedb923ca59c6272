/*
 * Turns the local player's non-hold interaction on a thrall, or on any child object of one, into
 * that thrall's order cycle.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Interacting with a raised thrall toggles its order instead of the usual
/// interaction. Only the local player's interactions are handled.
/// </summary>
[HarmonyPatch(typeof (Player), "Interact")]
public static class RaisedThrallInteractPatch
{
    public static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
    {
        // Held interactions fall through to the game's own handling.
        if ((UnityEngine.Object) go == (UnityEngine.Object) null || hold)
            return true;
        if ((UnityEngine.Object) __instance != (UnityEngine.Object) Player.m_localPlayer)
            return true;

        var thrall = go.GetComponentInParent<RaisedThrall>();
        // Anything that is not a thrall keeps its own interaction.
        if ((UnityEngine.Object) thrall == (UnityEngine.Object) null)
            return true;

        thrall.ToggleCommand(__instance);
        // Returning false stops Harmony from running Player.Interact, so the usual interaction
        // never happens.
        return false;
    }
}

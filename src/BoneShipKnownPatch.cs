using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
// The piece table only shows pieces the player has learned, so each bone ship is taught when the local player spawns.
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class BoneShipKnownPatch
{
    public static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        BoneShip.EnsureKnown(__instance);
    }
}
}

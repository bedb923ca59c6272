/*
 * Logs every emote the local player starts. Emotes that map to an order are given to every nearby
 * thrall that player may command.
 */
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace RacesOfValheim;

[HarmonyPatch(typeof (Player), "StartEmote")]
public static class RaisedThrallTauntPatch
{
    public static void Postfix(Player __instance, string __0)
    {
        if ((UnityEngine.Object) __instance != (UnityEngine.Object) Player.m_localPlayer)
            return;
        var order = RaisedThrall.OrderOfEmote(__0);
        Jotunn.Logger.LogInfo((object) ("[Thrall] emote '" + __0 + "'" + (order.HasValue ? " - order: " + order + "." : ".")));
        if (order.HasValue)
            RaisedThrall.GroupOrder(__instance, order.Value);
    }
}

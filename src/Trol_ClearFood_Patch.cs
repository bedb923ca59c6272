/*
 * After Player.ClearFood, also empties the local Trol's extra food slots held by TrolFoodManager,
 * so they clear together with the vanilla ones.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(Player), "ClearFood")]
    public static class Trol_ClearFood_Patch
    {
        public static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && TrolRace.IsTrol())
            {
                TrolFoodManager.ClearFood(__instance);
            }
        }
    }

}

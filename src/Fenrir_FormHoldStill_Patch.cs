using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// While the local player attacks in form, movement, jump, crouch and
    /// dodge input is held still.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class Fenrir_FormHoldStill_Patch
    {
        public static void Prefix(Player __instance, ref Vector3 __0, ref bool jump, ref bool crouch, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer || !FenrirForms.LocalAttacking) return;
            if (!FenrirForms.LocalInForm(__instance))
            {
                FenrirForms.LocalAttacking = false;
                return;
            }
            __0 = Vector3.zero;
            jump = false; crouch = false; dodge = false;
        }
    }
}

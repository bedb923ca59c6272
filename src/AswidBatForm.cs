/*
 * Decides whether a player is in bat form and, through a Harmony postfix, makes
 * Player.InDebugFlyMode report false for such a player. A depth counter tracks nested unmask
 * requests.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    public static class AswidBatForm
    {
        const string BatFormKey = "SE_BatForm";
        public const string BatZdoKey = "Aswid_IsBatForm";

        /// <summary>
        /// Hashed once with the game's stable hash, to match the status effect lookup below.
        /// </summary>
        static readonly int BatFormHash = StringExtensionMethods.GetStableHashCode(BatFormKey);

        // unmasked while any caller holds a push; pops never go below zero
        static int unmaskDepth;
        public static bool Unmasked => unmaskDepth > 0;
        public static void PushUnmask() { unmaskDepth++; }
        /// <summary>
        /// Two pushes followed by one pop still leave Unmasked true. Extra pops stop at zero.
        /// </summary>
        public static void PopUnmask() { if (unmaskDepth > 0) unmaskDepth--; }

        public static bool IsBat(Player player)
        {
            if (player == null) return false;

            // the ZDO flag covers remote players, the status effect the local one
            var zNet = player.GetComponent<ZNetView>();
            if (zNet != null && zNet.IsValid() && zNet.GetZDO().GetBool(BatZdoKey))
                return true;

            // The status effect is only consulted for the local player. Any other player counts as
            // a bat only through the ZDO flag.
            return player == Player.m_localPlayer && player.GetSEMan() != null &&
                   player.GetSEMan().HaveStatusEffect(BatFormHash);
        }
    }

    [HarmonyPatch(typeof(Player), "InDebugFlyMode")]
    public static class Aswid_BatIsVisibleToAI_Patch
    {
        public static void Postfix(Player __instance, ref bool __result)
        {
            // Only a true result is changed, so players not in flight mode are untouched.
            if (__result && AswidBatForm.IsBat(__instance))
                __result = false;
        }
    }
}

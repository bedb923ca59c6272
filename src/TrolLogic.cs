/*
 * Harmony postfixes add to the game's own carry-weight and body-armour results for Trol players.
 * Both read the progression state from BossProgressionManager on this machine. Carry weight
 * resolves the race from the player's ZDO or custom data, while armour applies only to the local
 * player and is gated on TrolRace.IsTrol.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Progression-gated Carry Weight bonus for Trol players.
    /// TrolConfig.CarryWeightBonusBase unconditionally,
    /// plus TrolConfig.CarryWeightBonusBonemass from progression state 4,
    /// plus TrolConfig.CarryWeightBonusYagluth from progression state 6.
    /// Added to the result of Player.GetMaxCarryWeight.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    public static class Trol_GetMaxCarryWeight_Patch
    {
        public static void Postfix(Player __instance, ref float __result)
        {
            if (__instance == null) return;
            string race = "Human";
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid()) race = nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
            else if (__instance.m_customData != null && __instance.m_customData.TryGetValue("Race", out string rCustom))
                race = rCustom;

            if (race == "Trol")
            {
                __result += TrolConfig.CarryWeightBonusBase.Value;

                // The state comes from this machine's progression, not from the value the player
                // publishes on its ZDO.
                int progressionState = BossProgressionManager.GetCurrentProgressionState();
                // The thresholds stack: state 5 adds the base and Bonemass bonuses, and state 6 or
                // more adds all three.
                if (progressionState >= 4) __result += TrolConfig.CarryWeightBonusBonemass.Value;
                if (progressionState >= 6) __result += TrolConfig.CarryWeightBonusYagluth.Value;
            }
        }
    }


    /// <summary>
    /// Progression-gated armor bonus.
    ///
    /// While the local player is a Trol, adds TrolConfig.ArmorBonusPerState for each
    /// progression state to the result of Player.GetBodyArmor, so the armor bar, damage
    /// reduction and every other consumer of GetBodyArmor sees the larger value.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    public static class Trol_GetBodyArmor_Patch
    {
        public static void Postfix(Player __instance, ref float __result)
        {
            if (__instance == Player.m_localPlayer && TrolRace.IsTrol())
            {
                int progressionState = BossProgressionManager.GetCurrentProgressionState();

                // The bonus grows linearly: 2 per state at state 5 adds 10 armour, and state 0
                // adds nothing.
                __result += TrolConfig.ArmorBonusPerState.Value * progressionState;
            }
        }
    }
}

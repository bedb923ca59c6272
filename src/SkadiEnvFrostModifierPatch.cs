/*
 * Two Harmony patches keep the local Skadi player's form bonuses and progression out of
 * environmental cold handling. Inside an active SkadiEnvCheckScope, the GetDamageModifiers postfix
 * swaps the SE_SkadiStats modifier list for an empty one, calls GetDamageModifiers again, and
 * copies only the frost entry back into the result. The RemoveStatusEffect prefix refuses quiet
 * removals of Cold while the current state turns Freezing into Cold and Freezing immunity is not
 * yet granted.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// While environmental cold checks are running for the local player, the frost
    /// modifier is recomputed with Skadi's SE_Stats modifier list blanked, so the
    /// modifiers of her current form don't affect environmental cold.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetDamageModifiers))]
    public static class SkadiEnvFrostModifierPatch
    {
        private static readonly int SkadiStatsHash = "SE_SkadiStats".GetStableHashCode();
        private static readonly System.Collections.Generic.List<HitData.DamageModPair> NoMods =
            new System.Collections.Generic.List<HitData.DamageModPair>();
        /// <summary>
        /// Set across the nested GetDamageModifiers call so the postfix it triggers returns at once
        /// instead of recursing; the finally block always clears it.
        /// </summary>
        private static bool recomputing = false;

        public static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
        {
            // Guard against recursion: the second call hits this postfix again.
            if (recomputing)
                return;

            // Only while environmental cold checks are running on the local player.
            if (!SkadiEnvCheckScope.Active || __instance != Player.m_localPlayer)
                return;

            var se = __instance.GetSEMan().GetStatusEffect(SkadiStatsHash) as SE_Stats;
            // Held so the real list is restored even if the nested call throws; when the status
            // effect is absent, the recomputation still runs, with nothing swapped.
            var saved = se != null ? se.m_mods : null;
            recomputing = true;
            if (se != null)
                se.m_mods = NoMods;
            try
            {
                // Only m_frost is replaced; every other modifier in the result still includes the
                // form's mods.
                __result.m_frost = __instance.GetDamageModifiers((WeakSpot)null).m_frost;
            }
            finally
            {
                if (se != null)
                    se.m_mods = saved;
                recomputing = false;
            }
        }
    }

    /// <summary>
    /// Vetoes quiet removals of Skadi's Cold status while her progression turns
    /// Freezing into Cold and she is not yet immune to Freezing.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect),
        typeof(int), typeof(bool))]
    public static class SkadiColdRemovalGuardPatch
    {
        public static bool Prefix(SEMan __instance, int nameHash, bool quiet, ref bool __result)
        {
            if (!quiet || nameHash != "Cold".GetStableHashCode() ||
                Traverse.Create(__instance).Field<Character>("m_character").Value !=
                    Player.m_localPlayer ||
                SkadiRace.Instance == null || !SkadiRace.Instance.IsSkadi())
                return true;

            var cur = SkadiProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
            if (!cur.FreezingToCold || cur.ImmuneToFreezing)
                return true;
            // Reports the removal as not done and skips the original, so Cold stays; non-quiet
            // removals and other status effects still go through.
            __result = false;
            return false;
        }
    }
}

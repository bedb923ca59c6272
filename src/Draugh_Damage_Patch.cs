/*
 * A Harmony prefix on Character.Damage that rescales a hit before the game applies it, only when
 * the target is the local player and that player is Draugh. Physical damage is reduced and fire
 * and spirit damage are raised by config multipliers. Poison is then zeroed from progression state
 * 4, and frost from state 5.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /**
    * Character.Damage (not Humanoid.Damage or Player.Damage)**/
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Draugh_Damage_Patch
    {
        public static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            if (__instance == null || !__instance.IsPlayer()) return;
            if (__instance != Player.m_localPlayer) return;
            if (!DraughRace.IsDraugh()) return;

            // Passive: physical resist
            float physMult = DraughConfig.PhysicalResistMultiplier.Value;
            hit.m_damage.m_blunt *= physMult;
            hit.m_damage.m_slash *= physMult;
            hit.m_damage.m_pierce *= physMult;

            // Fire/Spirit weakness
            float elemMult = DraughConfig.FireSpiritWeaknessMultiplier.Value;
            hit.m_damage.m_fire *= elemMult;
            hit.m_damage.m_spirit *= elemMult;

            // The progression state is read once for each threshold. At state 4, poison is cleared
            // but frost still applies.
            if (BossProgressionManager.GetCurrentProgressionState() >= 4) // Poison immunity from tier 4
                hit.m_damage.m_poison = 0;

            if (BossProgressionManager.GetCurrentProgressionState() >= 5) // Frost immunity from tier 5
                hit.m_damage.m_frost = 0;
        }

    }

}

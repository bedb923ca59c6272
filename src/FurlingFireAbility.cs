using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Furling racial: while in Furling form and at or past progression state 8, the player is
    /// permanently Burning.
    ///
    /// Each frame in Tick(), if the player is eligible and Burning needs (re)applying, it is added
    /// via SEMan.AddStatusEffect and the instance's m_ttl is set to a very large value so the
    /// effect does not expire on its own. When leaving eligibility, the effect is removed.
    ///
    /// While the ability is active, any other source of Burning on the local player is
    /// suppressed, Burning is hidden from the status effect list, and the player's physical
    /// hits on creatures carry at least FurlingConfig.IgniteOnHitMinFireDamage fire damage and
    /// set the target Burning.
    /// </summary>
    public static class FurlingFireAbility
    {
        private static int _lastState = -1;
        private static bool _burningApplied = false;
        private static readonly int BurningHash = "Burning".GetStableHashCode();

        // Effectively "never" for the SEMan tick.
        private const float BURN_DURATION = 59940f;

        /// <summary>
        /// Applies or clears the permanent Burning depending on furling state and progression.
        /// </summary>
        public static void Tick()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (!FurlingRace.IsFurling())
            {
                RemovePermanentBurning(Player.m_localPlayer);
                _burningApplied = false;
                _lastState = -1;
                return;
            }

            int state = BossProgressionManager.GetCurrentProgressionState();
            if (state < 8)
            {
                RemovePermanentBurning(Player.m_localPlayer);
                _burningApplied = false;
                _lastState = state;
                return;
            }

            bool justReachedState = _lastState < 8;
            bool burningMissing = !Player.m_localPlayer.GetSEMan().HaveStatusEffect(BurningHash);

            if (!_burningApplied | justReachedState | burningMissing)
            {
                ApplyPermanentBurning();
                _burningApplied = true;
            }

            _lastState = state;
        }

        /// <summary>
        /// Adds Burning via the engine's standard SEMan.AddStatusEffect (so the status effect
        /// visuals and particles work), then overrides the instance's m_ttl with a large value
        /// and resets its elapsed time so it does not expire.
        /// </summary>
        private static void ApplyPermanentBurning()
        {
            SEMan sem = Player.m_localPlayer.GetSEMan();
            FurlingFire_SuppressExternalBurning_Patch.AllowNextBurning = true;
            sem.AddStatusEffect(BurningHash, true, 0, 0f, -1);

            StatusEffect se = sem.GetStatusEffect(BurningHash);
            if (se != null)
            {
                se.m_ttl = BURN_DURATION;
                Traverse.Create(se).Field<float>("m_time").Value = 0f;
            }
        }

        /// <summary>
        /// Removes the Burning status effect if it looks permanent (m_ttl is far above normal burn
        /// durations) so we only ever remove our own effect.
        /// </summary>
        public static void RemovePermanentBurning(Player player)
        {
            SEMan sem = player != null ? player.GetSEMan() : null;
            if (sem == null) return;

            StatusEffect se = sem.GetStatusEffect(BurningHash);
            if (se != null && se.m_ttl > 3600f)
            {
                sem.RemoveStatusEffect(BurningHash, true);
            }
        }

        /// <summary>
        /// While Furling form is active at the required state, blocks every Burning application
        /// on the local player except our own ApplyPermanentBurning(), which is let through via
        /// the AllowNextBurning gate.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        public static class FurlingFire_SuppressExternalBurning_Patch
        {
            /// <summary>
            /// Set true by ApplyPermanentBurning() immediately before its AddStatusEffect call so
            /// the prefix can distinguish our own application from an external trigger.
            /// </summary>
            public static bool AllowNextBurning = false;

            public static bool Prefix(SEMan __instance, ref int nameHash)
            {
                if (nameHash != BurningHash) return true;

                Character character = Traverse.Create(__instance)
                    .Field("m_character").GetValue() as Character;
                if (character == null || character != Player.m_localPlayer) return true;
                if (!FurlingRace.IsFurling()) return true;
                if (BossProgressionManager.GetCurrentProgressionState() < 8) return true;

                // allow our intentional re-apply; block every other path
                if (AllowNextBurning)
                {
                    AllowNextBurning = false;
                    return true;
                }

                return false;
            }
        }

        // -----------------------------
        // Hide Burning from the local player's status effect list while the ability is active.
        // -----------------------------

        [HarmonyPatch(typeof(SEMan), "GetStatusEffects")]
        public static class FurlingFire_HideHUDBurning_Patch
        {
            public static void Postfix(SEMan __instance, List<StatusEffect> __result)
            {
                if (__result == null || __result.Count == 0) return;

                Character character = Traverse.Create(__instance).Field("m_character").GetValue() as Character;
                if (character == null || character != Player.m_localPlayer) return;
                if (!FurlingRace.IsFurling()) return;
                if (BossProgressionManager.GetCurrentProgressionState() < 8) return;

                __result.RemoveAll(se =>
                    se != null &&
                    se.name != null &&
                    se.name.IndexOf("Burning", System.StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        // -----------------------------
        // Fire on normal attacks by the local player against non-player characters.
        // -----------------------------

        [HarmonyPatch(typeof(Character), "Damage")]
        public static class FurlingFire_IgniteOnHit_Patch
        {
            /// <summary>
            /// Prefix: raise the hit's fire damage to at least the configured minimum when the
            /// hit carries physical damage.
            /// </summary>
            public static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null) return;
                if (__instance is Player) return;
                if (Player.m_localPlayer == null || !FurlingRace.IsFurling()) return;

                int state = BossProgressionManager.GetCurrentProgressionState();
                if (state < 8) return;

                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker != Player.m_localPlayer) return;

                if (hit.m_damage.m_blunt > 0f || hit.m_damage.m_slash > 0f ||
                    hit.m_damage.m_pierce > 0f || hit.m_damage.m_chop > 0f ||
                    hit.m_damage.m_pickaxe > 0f)
                {
                    hit.m_damage.m_fire = Mathf.Max(
                        hit.m_damage.m_fire,
                        FurlingConfig.IgniteOnHitMinFireDamage.Value);
                }
            }

            /// <summary>
            /// Postfix: set the target Burning if it survived the hit.
            /// </summary>
            public static void Postfix(Character __instance, HitData hit)
            {
                if (__instance == null) return;
                if (__instance is Player) return;
                if (Player.m_localPlayer == null || !FurlingRace.IsFurling()) return;

                int state = BossProgressionManager.GetCurrentProgressionState();
                if (state < 8) return;

                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker != Player.m_localPlayer) return;

                if (!__instance.IsDead())
                {
                    __instance.GetSEMan().AddStatusEffect(BurningHash, true, 0, 0f, -1);
                }
            }
        }
    }
}

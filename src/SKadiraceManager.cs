/*
 * Harmony patches apply the Skadi race's rules to the local player, and SkadiProgression turns a
 * progression state number into the rule sets that those patches and the form key handlers read.
 * Most patches read BossProgressionManager's current state and pass it to GetRules. The frost
 * modifier patch recomputes the frost modifier during the environment check scope with the
 * SE_SkadiStats effect's mods swapped out, then restores them. The attack patches block attacks at
 * three points while a DrakeFormBehavior is attached. The Cold removal guard keeps Cold on the
 * player during the states where freezing counts as cold.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using HarmonyLib;


namespace RacesOfValheim
{
    // =====================================================================
    //  ENVIRONMENTAL FROST SCOPE + MODIFIER SUPPRESSION
    //
    //  While the environment check scope is active for the local player,
    //  the frost modifier is recomputed through the engine's own
    //  GetDamageModifiers with Skadi's own stat mods temporarily emptied,
    //  and the result replaces the frost value of the original answer.
    // =====================================================================
    [HarmonyPatch(typeof(Character), nameof(Character.GetDamageModifiers))]
    public static class SkadiEnvFrostModifierPatch
    {
        /// <summary>
        /// Hash of the status effect name, computed once and used to find Skadi's stats effect on
        /// the player's SEMan.
        /// </summary>
        private static readonly int SkadiStatsHash =
            StringExtensionMethods.GetStableHashCode("SE_SkadiStats");

        /// <summary>
        /// Shared empty list swapped into the effect's m_mods; nothing here adds to it.
        /// </summary>
        private static readonly List<HitData.DamageModPair> NoMods =
            new List<HitData.DamageModPair>();

        /// <summary>
        /// Re-entry guard: the nested GetDamageModifiers call below runs this postfix again, and
        /// without the flag it would recurse without end.
        /// </summary>
        private static bool recomputing;

        public static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
        {
            if (recomputing)
                return;
            // Outside the scope, or for any other character, the original result is left
            // untouched.
            if (!SkadiEnvCheckScope.Active || __instance != Player.m_localPlayer)
                return;

            var skadiStats = __instance.GetSEMan()
                .GetStatusEffect(SkadiStatsHash) as SE_Stats;
            // The original list is kept so the finally block can put it back.
            var saved = skadiStats != null ? skadiStats.m_mods : null;

            recomputing = true;
            if (skadiStats != null)
                skadiStats.m_mods = NoMods;
            try
            {
                // Only frost is replaced; every other modifier keeps the value the original call
                // computed, with Skadi's mods included.
                __result.m_frost = __instance.GetDamageModifiers(null).m_frost;
            }
            finally
            {
                // Restoring in finally means a throw from the nested call cannot leave the effect
                // with its mods emptied.
                if (skadiStats != null)
                    skadiStats.m_mods = saved;
                recomputing = false;
            }
        }
    }


    // =====================================================================
    //  COLD REMOVAL GUARD
    //
    //  A quiet removal of the "Cold" status effect from the local player is
    //  refused while Skadi's rules turn freezing into cold and she is not
    //  yet immune to freezing.
    // =====================================================================
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), new Type[] { typeof(int), typeof(bool) })]
    public static class SkadiColdRemovalGuardPatch
    {
        // Returning false skips the original RemoveStatusEffect, and __result false reports that
        // nothing was removed; non-quiet removals and other effects always pass through.
        public static bool Prefix(SEMan __instance, int nameHash, bool quiet, ref bool __result)
        {
            if (quiet && nameHash == StringExtensionMethods.GetStableHashCode("Cold")
                && Traverse.Create(__instance).Field<Character>("m_character").Value == Player.m_localPlayer
                && SkadiRace.Instance != null && SkadiRace.Instance.IsSkadi())
            {
                var rules = SkadiProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
                // Per GetRules this holds only for states 4 and 5, because state 6 sets
                // ImmuneToFreezing and clears FreezingToCold.
                if (rules.FreezingToCold && !rules.ImmuneToFreezing)
                {
                    __result = false;
                    return false;
                }
            }
            return true;
        }
    }


    // =====================================================================
    //  DAMAGE BONUSES
    // =====================================================================
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    public static class SkadiDamagePatch
    {
        public static void Prefix(Character __instance, ref HitData hit)
        {
            // Only hits dealt by the local player as Skadi are changed; the target can be any
            // character.
            if (hit.GetAttacker() != null && hit.GetAttacker() == Player.m_localPlayer
                && SkadiRace.Instance != null && SkadiRace.Instance.IsSkadi())
            {
                var rules = SkadiProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
                // From state 1 the bonus scales with the state. For example, a config value of 5
                // at state 3 adds 15 frost before the original ApplyDamage runs.
                if (rules.BonusFrostDamage)
                {
                    // Flat per-state bonus to the hit's Frost damage.
                    hit.m_damage.m_frost += SkadiConfig.BonusFrostDamagePerState.Value
                                            * BossProgressionManager.GetCurrentProgressionState();
                }
            }
        }
    }


    // =====================================================================
    //  REVERSE FACING
    //  The camera rotation is committed while the drake form breathes, and
    //  while Skadi flies in reverse in drake form.
    // =====================================================================
    [HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
    public static class SkadiReverseFacingPatch
    {
        /// <summary>
        /// Returning false with __result true forces AlwaysRotateCamera to report true; returning
        /// true lets the game decide.
        /// </summary>
        public static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer)
                return true;

            // While breathing, the camera rotation is always committed.
            if (DrakeFormBehavior.IsBreathing && DrakeFormBehavior.Active != null)
            {
                __result = true;
                return false;
            }

            // Outside reverse flight, and when not breathing, the game's own answer is used.
            if (!SkadiDirectedFlightPatch.Reversing)
                return true;

            var drakeBehavior = DrakeFormBehavior.Active;
            if (drakeBehavior == null || !drakeBehavior.IsFlying)
                return true; // drake form's own flight only
            __result = true;
            return false;
        }
    }


    // =====================================================================
    //  ATTACK INPUT SUPPRESSION
    //  Attacks are blocked while a drake form is attached to the local
    //  player, and the secondary attack is consumed when it casts the cold
    //  spell.
    // =====================================================================
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class SkadiAttackPatch
    {
        /// <summary>
        /// Returning false cancels StartAttack for the local player; other humanoids are never
        /// affected.
        /// </summary>
        public static bool Prefix(Humanoid __instance, bool secondaryAttack)
        {
            if (__instance != Player.m_localPlayer)
                return true;

            // No attacks while in drake form.
            if (__instance.GetComponentInChildren<DrakeFormBehavior>() != null)
                return false;

            // Keyboard key or gamepad trigger casting the cold spell.
            bool padColdCast = RaceInput.PadAttackHeld(2)
                && SkadiRace.PadCastsColdSpell(Player.m_localPlayer);
            // From state 2 (ColdSpell), a secondary attack that comes with the cold spell key or
            // the pad cast is swallowed, so the same input does not also start an attack.
            if (secondaryAttack
                && (RaceInput.IsPressedIgnoringHeldKeys(SkadiConfig.ColdSpellKey.Value) || padColdCast)
                && SkadiRace.Instance != null && SkadiRace.Instance.IsSkadi())
            {
                var rules = SkadiProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
                if (rules.ColdSpell)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The patched method is named by a string rather than nameof. It skips all of the player's
    /// attack input handling while a drake form is attached.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    public static class SkadiBlockAttackInputPatch
    {
        public static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            return __instance.GetComponentInChildren<DrakeFormBehavior>() == null;
        }
    }

    /// <summary>
    /// Same check on OnAttackTrigger, so an attack trigger does not go through while the drake form
    /// is attached.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
    public static class SkadiBlockAttackTriggerPatch
    {
        public static bool Prefix(Humanoid __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            return __instance.GetComponentInChildren<DrakeFormBehavior>() == null;
        }
    }


    /// <summary>
    /// Each getter builds a new FormRules on every call, so callers never share or change a common
    /// instance.
    /// </summary>
    public static class SkadiProgression
    {
        public class FormRules
        {
            public bool ImmuneToCold;
            public bool ImmuneToFreezing;
            public bool FreezingToCold; // freezing environment counts as cold: from state 4 until state 6
            public bool BonusFrostDamage;
            public bool FrostAura;
            public float FrostResistance;
            public bool ColdSpell;
            public bool ImprovedColdSpell;
            /// <summary>
            /// 1.0 leaves eitr regeneration unchanged; it rises to 1.5 from state 6.
            /// </summary>
            public float EitrRegenMultiplier = 1.0f;

            public FormType Form;
            public float DurationMinutes;
            public float CooldownMinutes;
            public bool CanAttackInForm;
        }

        public enum FormType { None, Drake, Moder, SkeletonDragon }

        /// <summary>
        /// Thresholds add up, and later ones can override earlier ones. For example, state 6 gives
        /// cold immunity, bonus frost, 0.5 resistance, the cold spell, freezing immunity and the
        /// improved spell, and it clears FreezingToCold. State 0 or below returns all defaults.
        /// </summary>
        public static FormRules GetRules(int state)
        {
            var r = new FormRules();

            if (state >= 1) { r.ImmuneToCold = true; r.BonusFrostDamage = true; r.FrostResistance = 0.5f; }
            if (state >= 2) { r.ColdSpell = true; }
            if (state >= 4) { r.FreezingToCold = true; }

            if (state >= 6)
            {
                r.EitrRegenMultiplier = 1.5f;
                r.ImmuneToFreezing = true;
                r.FreezingToCold = false;
                r.ImprovedColdSpell = true;
            }

            // 1.0 replaces the 0.5 resistance set at state 1.
            if (state >= 7) { r.FrostResistance = 1.0f; r.FrostAura = true; }
            return r;
        }

        /// <summary>
        /// Returns null below state 3, so callers must check for null; the drake form allows
        /// attacks only from state 4.
        /// </summary>
        public static FormRules GetGKeyRules(int state)
        {
            var r = new FormRules();
            if (state >= 4) { r.Form = FormType.Drake; r.CanAttackInForm = true; }
            else if (state >= 3) { r.Form = FormType.Drake; r.CanAttackInForm = false; }
            if (r.Form == FormType.None) return null;
            return r;
        }

        public static FormRules GetHKeyRules(int state)
        {
            var r = new FormRules();
            // The highest threshold is tested first, so each state matches one row. For example,
            // state 6 gets 1 minute and a 5 minute cooldown, while state 5 gets a 10 minute
            // cooldown.
            if (state >= 7) { r.Form = FormType.Moder; r.DurationMinutes = 0f; r.CooldownMinutes = 0f; r.CanAttackInForm = true; }
            else if (state >= 6) { r.Form = FormType.Moder; r.DurationMinutes = 1f; r.CooldownMinutes = 5f; r.CanAttackInForm = true; }
            else if (state >= 5) { r.Form = FormType.Moder; r.DurationMinutes = 1f; r.CooldownMinutes = 10f; r.CanAttackInForm = true; }
            if (r.Form == FormType.None) return null;
            return r;
        }

        public static FormRules GetJKeyRules(int state)
        {
            var r = new FormRules();
            // Only state 8 and above yields the skeleton dragon; any lower state returns null.
            if (state >= 8) { r.Form = FormType.SkeletonDragon; r.DurationMinutes = 0f; r.CooldownMinutes = 0f; r.CanAttackInForm = true; }
            if (r.Form == FormType.None) return null;
            return r;
        }
    }
}

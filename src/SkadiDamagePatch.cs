/*
 * Harmony patches and a rules table drive the Skadi race's progression-gated combat.
 * SkadiProgression.GetRules turns the boss progression state into cumulative passive rules. The G,
 * H and J rule methods return a form and its timing, or null below the unlocking state, and
 * ApplyTiming adjusts that timing from per-form config. The prefixes add per-state frost to the
 * local player's hits and force camera rotation during drake breath or reverse flight. They also
 * block attacks and attack triggers while a DrakeFormBehavior is under the player, and secondary
 * attacks that the cold spell key or pad claims.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The prefix runs before the original applies the hit, so frost added here is part of the
    /// damage dealt.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class SkadiDamagePatch
    {
        public static void Prefix(Character __instance, ref HitData hit)
        {
            // Check if the attacker is Skadi
            if (hit.GetAttacker() != null &&
                hit.GetAttacker() == Player.m_localPlayer &&
                SkadiRace.Instance != null &&
                SkadiRace.Instance.IsSkadi())
            {
                // Add bonus frost damage scaled by progression state
                {
                    var rules = SkadiProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
                    if (rules.BonusFrostDamage)
                    {
                        // The bonus grows linearly with the state: with a per-state value of 2 at
                        // state 3, 6 frost is added on top of the hit's own frost. Rules enable it
                        // from state 1, so at state 0 nothing is added.
                        hit.m_damage.m_frost +=
                            SkadiConfig.BonusFrostDamagePerState.Value * BossProgressionManager.GetCurrentProgressionState();
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
    public static class SkadiReverseFacingPatch
    {
        /// <summary>
        /// Setting __result and returning false skips the original and forces rotation; returning
        /// true leaves the game's own decision.
        /// </summary>
        public static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer) return true;

            // Drake breath: always rotate with the camera.
            if (DrakeFormBehavior.IsBreathing && DrakeFormBehavior.Active != null)
            {
                __result = true;
                return false;
            }

            // Reverse flight: keep rotating with the camera while flying.
            if (DirectedFlightPatch.Reversing)
            {
                if (DirectedFlight.Flying != null)
                {
                    __result = true;
                    return false;
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class SkadiAttackPatch
    {
        // Drake form rejects attacks outright; the cold spell secondary is handled elsewhere.
        public static bool Prefix(Humanoid __instance, bool secondaryAttack)
        {
            if (__instance != Player.m_localPlayer) return true;
            // Any DrakeFormBehavior in the player's children blocks every attack, primary or
            // secondary, before the cold spell check is reached.
            if (__instance.GetComponentInChildren<DrakeFormBehavior>() != null) return false;

            // pad secondary: gated on the cold spell being castable, like the keyboard secondary.
            bool padSecondary = RaceInput.PadAttackHeld(2) && SkadiRace.PadCastsColdSpell(Player.m_localPlayer);
            // A secondary attack is swallowed only when the cold spell key was pressed or the pad
            // secondary qualifies, the player is Skadi, and the state grants ColdSpell (state 2 or
            // higher). The weapon's own secondary then doesn't start.
            if (secondaryAttack
                && (RaceInput.IsPressedIgnoringHeldKeys(SkadiConfig.ColdSpellKey.Value) || padSecondary)
                && SkadiRace.Instance != null && SkadiRace.Instance.IsSkadi()
                && SkadiProgression.GetRules(BossProgressionManager.GetCurrentProgressionState()).ColdSpell)
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    public static class SkadiBlockAttackInputPatch
    {
        // No regular attack input while in Drake form.
        public static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            return __instance.GetComponentInChildren<DrakeFormBehavior>() == null;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
    public static class SkadiBlockAttackTriggerPatch
    {
    public static bool Prefix(Humanoid __instance)
    {
        if (__instance != Player.m_localPlayer) return true;
        if (__instance.GetComponentInChildren<DrakeFormBehavior>() == null) return true;
        // The trigger goes to DrakeFormBehavior, and the humanoid's own trigger handling is
        // skipped.
        DrakeFormBehavior.NotifyAttackTrigger();
        return false;
    }
}

    public static class SkadiProgression
    {
        /// <summary>
        /// Defaults mean no effect; EitrRegenMultiplier starts at 1 so it stays neutral until state
        /// 6.
        /// </summary>
        public class FormRules
        {
            public bool ImmuneToCold;
            public bool ImmuneToFreezing;
            public bool FreezingToCold;
            public bool BonusFrostDamage;
            public bool FrostAura;
            public float FrostResistance;
            public bool ColdSpell;
            public bool ImprovedColdSpell;
            public FormType Form;
            public float DurationMinutes;
            public float CooldownMinutes;
            public bool CanAttackInForm;
            public float EitrRegenMultiplier = 1f;
        }

        public enum FormType { None, Drake, Moder, SkeletonDragon }

        /// <summary>
        /// Thresholds are cumulative, and later blocks may override earlier ones. State 6, for
        /// example, gives cold immunity, bonus frost, 0.5 frost resistance, the cold spell,
        /// freezing immunity and a 1.5 eitr multiplier, with FreezingToCold switched back off.
        /// State 7 raises resistance to 1.0.
        /// </summary>
        public static FormRules GetRules(int state)
        {
            var r = new FormRules();

            if (state >= 1)
            {
                r.ImmuneToCold = true;
                r.BonusFrostDamage = true;
                r.FrostResistance = 0.5f;
            }
            if (state >= 2)
            {
                r.ColdSpell = true;
            }
            if (state >= 4)
            {
                r.FreezingToCold = true;
            }
            if (state >= 6)
            {
                r.EitrRegenMultiplier = 1.5f;
                r.ImmuneToFreezing = true;
                r.FreezingToCold = false;    // immunity overrides the bonus ticker
                r.ImprovedColdSpell = true;
            }
            if (state >= 7)
            {
                r.FrostResistance = 1.0f;
                r.FrostAura = true;
            }

            return r;
        }

        // G key: Drake form, attacking in form from state 4 on.
        public static FormRules GetGKeyRules(int state)
        {
            var r = new FormRules();
            if (state >= 4)
            {
                r.Form = FormType.Drake;
                r.CanAttackInForm = true;
            }
            else if (state >= 3)
            {
                r.Form = FormType.Drake;
                r.CanAttackInForm = false;
            }

            // Below state 3 no form is unlocked, and callers get null rather than empty rules.
            if (r.Form == FormType.None)
                return null;

            ApplyTiming(r, SkadiConfig.DrakeTiming, state);
            return r;
        }

        public static FormRules GetHKeyRules(int state)
        {
            var r = new FormRules();
            if (state >= 7)
            {
                r.Form = FormType.Moder;
                // Zero duration and cooldown mark the form as permanent; ApplyTiming may still
                // replace them from config.
                r.DurationMinutes = 0f;
                r.CooldownMinutes = 0f;
                r.CanAttackInForm = true;
            }
            else if (state >= 6)
            {
                r.Form = FormType.Moder;
                r.DurationMinutes = 1f;
                r.CooldownMinutes = 5f;
                r.CanAttackInForm = true;
            }
            else if (state >= 5)
            {
                r.Form = FormType.Moder;
                r.DurationMinutes = 1f;
                r.CooldownMinutes = 10f;
                r.CanAttackInForm = true;
            }

            if (r.Form == FormType.None)
                return null;

            ApplyTiming(r, SkadiConfig.ModerTiming, state);
            return r;
        }

        // J key: Skeleton Dragon form from state 8 on, without duration or cooldown.
        public static FormRules GetJKeyRules(int state)
        {
            var r = new FormRules();
            if (state >= 8)
            {
                r.Form = FormType.SkeletonDragon;
                r.DurationMinutes = 0f;
                r.CooldownMinutes = 0f;
                r.CanAttackInForm = true;
            }

            if (r.Form == FormType.None)
                return null;

            ApplyTiming(r, SkadiConfig.FaderTiming, state);
            return r;
        }

        // Shared stepping so the forms can't drift. MaxDuration < 0 keeps whatever
        // base the branch set (0 = permanent); >= 0 replaces it with a state-stepped
        // cap (0 there = permanent). Cooldown < 0 keeps base.
        private static void ApplyTiming(FormRules rules, SkadiConfig.FormTiming timing, int state)
        {
            if (timing == null) return;

            float cap = timing.MaxDuration.Value;
            if (cap < 0f)
            {
                // Step the base duration the branch already set.
                if (rules.DurationMinutes > 0f)
                    rules.DurationMinutes += timing.DurationPerState.Value * state / 60f;
            }
            else
            {
                // Example: cap 60, per-state 6, state 5 gives (60 + 30)/60 = 1.5 minutes; a cap of
                // 0 gives 0, meaning no time limit at any state.
                rules.DurationMinutes = cap > 0f
                    ? (cap + timing.DurationPerState.Value * state) / 60f
                    : 0f;
            }

            float cd = timing.Cooldown.Value;
            if (cd >= 0f)
                rules.CooldownMinutes = cd / 60f;
        }
    }
}

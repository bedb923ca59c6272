/*
 * Harmony patches that, while FenrirForms.LocalInForm holds, stop normal attacks at several points
 * (start, input, attack trigger, animation triggers) and clear blocking, counting each skipped
 * attack trigger for the form attacks. Other patches raise armour and item damage for the local
 * player carrying the SE_FenrirCurse status, scaled by the boss progression state.
 * FenrirProgression turns that state into config-based bonuses and into the form rules for each
 * key.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Paths = BepInEx.Paths;

namespace RacesOfValheim
{
    /// <summary>
    /// Blocks player logic attack for the duration of any <see cref="FenrirForms.Form"/>.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class BlockPlayerLogicAttackPatch
    {
        /// <summary>
        /// Returning false skips the game's StartAttack for a character in a form.
        /// </summary>
        public static bool Prefix(Humanoid __instance)
        {
            return !FenrirForms.LocalInForm(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    public static class BlockPlayerAttackInputPatch
    {
        public static bool Prefix(Player __instance)
        {
            return !FenrirForms.LocalInForm(__instance);
        }
    }

    /// <summary>
    /// Keeps attack triggers from firing on a character in a form, whatever started the attack.
    /// The trigger is counted in FenrirForms.AttackEvents, which the form attacks wait for.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
    public static class BlockPlayerAttackTriggerPatch
    {
        public static bool Prefix(Humanoid __instance)
        {
            // Outside a form the original handler runs; inside one it is skipped and only counted.
            if (!FenrirForms.LocalInForm(__instance)) return true;
            FenrirForms.NotifyAttackTrigger();
            return false;
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger))]
    public static class BlockPlayerAnimationsPatch
    {
        public static bool Prefix(ZSyncAnimation __instance, string name)
        {
            // Only the local player's animator is filtered; triggers of other characters pass.
            if (Player.m_localPlayer != null && __instance.gameObject == Player.m_localPlayer.gameObject && FenrirForms.LocalInForm(Player.m_localPlayer))
            {
                // Attack, swing and punch triggers of the local player are dropped while in a form.
                string lowered = name.ToLower();
                // Any trigger whose name contains these words, in any case, is dropped.
                if (lowered.Contains("attack") || lowered.Contains("swing") || lowered.Contains("punch")) return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class BlockPlayerGuardPatch
    {
        /// <summary>
        /// Gives write access to the private blocking flag on Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> Blocking = AccessTools.FieldRefAccess<Character, bool>("m_blocking");

        // No blocking while in a form: the flag set by the controls is cleared right after.
        public static void Postfix(Player __instance) { if (FenrirForms.LocalInForm(__instance)) Blocking.Invoke(__instance) = false; }
    }

    /// <summary>
    /// Adds the curse's damage bonus, scaled by the bosses defeated, to every damage type an item
    /// in the cursed local player's inventory already deals.
    /// </summary>
    [HarmonyPatch]
    public static class FenrirDamagePatch
    {
        [HarmonyTargetMethod]
        public static MethodBase TargetMethod()
        {
            // Picks the first declared GetDamage whose return type is DamageTypes, so Harmony gets
            // one method among the overloads.
            return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                .FirstOrDefault(m => m.Name == nameof(ItemDrop.ItemData.GetDamage)
                    && m.ReturnType == typeof(HitData.DamageTypes));
        }

        public static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // The item must be in the cursed local player's inventory; other items keep their
            // damage.
            if (Player.m_localPlayer != null
                && Player.m_localPlayer.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_FenrirCurse"))
                && Player.m_localPlayer.GetInventory().ContainsItem(__instance))
            {
                int state = BossProgressionManager.GetCurrentProgressionState();
                // State zero or below adds nothing.
                if (state <= 0) return;

                // Example: bonus 2 per state at state 3 adds 6 to each damage type above zero;
                // types at zero stay zero, so no new damage type appears.
                float bonus = FenrirProgression.GetDamageBonus(state);
                if (__result.m_slash > 0f)
                {
                    __result.m_slash += bonus;
                }
                if (__result.m_blunt > 0f)
                {
                    __result.m_blunt += bonus;
                }
                if (__result.m_pierce > 0f)
                {
                    __result.m_pierce += bonus;
                }
                if (__result.m_chop > 0f)
                {
                    __result.m_chop += bonus;
                }
                if (__result.m_pickaxe > 0f)
                {
                    __result.m_pickaxe += bonus;
                }
            }
        }
    }

    /// <summary>
    /// Adds the curse's armour bonus, scaled by the bosses defeated, to the cursed local player.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    public static class FenrirArmorPatch
    {
        public static void Postfix(Player __instance, ref float __result)
        {
            // Only the local player gains armour; the state is not checked here, so state zero
            // adds zero.
            if (__instance != null
                && __instance == Player.m_localPlayer
                && __instance.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_FenrirCurse")))
            {
                int state = BossProgressionManager.GetCurrentProgressionState();
                __result += FenrirProgression.GetArmorBonus(state);
            }
        }
    }

    /// <summary>
    /// The curse's bonuses per progression state, read from the config, and the form rules of each key.
    /// </summary>
    public static class FenrirProgression
    {
        /// <summary>
        /// Each bonus grows linearly with the progression state.
        /// </summary>
        public static float GetArmorBonus(int state) => FenrirConfig.ArmorBonusPerState.Value * state;

        public static float GetDamageBonus(int state) => FenrirConfig.DamageBonusPerState.Value * state;

        /// <summary>
        /// Negated and clamped to between -1 and 0: 0.2 per state at state 6 gives -1.2, held at
        /// -1.
        /// </summary>
        public static float GetFallDamageModifier(int state) => Mathf.Clamp(-FenrirConfig.FallDamageReductionPerState.Value * state, -1f, 0f);

        public static float GetSpeedModifier(int state) => FenrirConfig.SpeedBonusPerState.Value * state;

        public static float GetJumpModifier(int state) => FenrirConfig.JumpBonusPerState.Value * state;

        public enum FormType
        {
            None,
            Wolf,
            Ulv,
            Fenring,
            Cultist
        }

        public class FormRules
        {
            /// <summary>
            /// Zero duration and cooldown appear in every rule without a night requirement.
            /// </summary>
            public FormType Form;
            public bool NeedsNight;
            public float DurationMinutes;
            public float CooldownMinutes;

            public FormRules(FormType form, bool needsNight, float duration, float cooldown)
            {
                Form = form;
                NeedsNight = needsNight;
                DurationMinutes = duration;
                CooldownMinutes = cooldown;
            }
        }


        public static FormRules GetGKeyRules(int state)
        {
            // Highest threshold first; state 4 gives Wolf at any hour, state 3 Wolf at night only,
            // below 3 null.
            if (state >= 5) return new FormRules(FormType.Ulv, false, 0f, 0f);
            if (state >= 4) return new FormRules(FormType.Wolf, false, 0f, 0f);
            if (state >= 3) return new FormRules(FormType.Wolf, true, 0f, 0f);
            return null;
        }

        public static FormRules GetHKeyRules(int state)
        {
            // State 4 gives Ulv at night, 5 and 6 Fenring at night, 7 and above Fenring at any
            // hour.
            if (state >= 7) return new FormRules(FormType.Fenring, false, 0f, 0f);
            if (state >= 5) return new FormRules(FormType.Fenring, true, 0f, 0f);
            if (state >= 4) return new FormRules(FormType.Ulv, true, 0f, 0f);
            return null;
        }

        public static FormRules GetJKeyRules(int state)
        {
            // State 6 allows the Cultist form at night for 1 minute with a 10-minute cooldown, 7
            // cuts the cooldown to 5, and 8 removes both limits.
            if (state >= 8) return new FormRules(FormType.Cultist, false, 0f, 0f);
            if (state >= 7) return new FormRules(FormType.Cultist, true, 1f, 5f);
            if (state >= 6) return new FormRules(FormType.Cultist, true, 1f, 10f);
            return null;
        }
    }
}

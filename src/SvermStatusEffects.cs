/*
 * Defines the race's three status effects and registers them with Jotunn's ItemManager at load.
 * SE_SvermStats reads the boss progression state on setup and on every update, but rebuilds its
 * carry, fall, stamina, jump, regen and resistance values only when that state differs from the
 * one last applied. The form and cooldown effects take their durations from SvermConfig when set
 * up, and all three share one icon picked from item prefabs.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // The race's passive stats, rebuilt when the progression state changes.
    public class SE_SvermStats : SE_Stats
    {
        /// <summary>
        /// Starts at -1 so the first call rebuilds whenever the progression state differs from -1.
        /// </summary>
        private int m_appliedState = -1;

        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_SvermStats";
            m_name = "$rov_se_sverm_stats_name";
            m_tooltip = "$rov_se_sverm_stats_tooltip";
            RebuildForState();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only a compare runs each tick; a progression change takes effect on the next update.
            RebuildForState();
        }

        private void RebuildForState()
        {
            int state = BossProgressionManager.GetCurrentProgressionState();
            if (state == m_appliedState) return;
            m_appliedState = state;

            SvermProgression.SvermRules rules = SvermProgression.GetRules(state);
            m_addMaxCarryWeight = rules.CarryWeightBonus;
            m_fallDamageModifier = rules.FallDamageModifier;

            if (rules.MetabolicSurge)
            {
                // Discounts are stored negated: a discount of 0.25 becomes a modifier of -0.25.
                m_runStaminaDrainModifier = -SvermConfig.RunStaminaDiscount;
                m_jumpStaminaUseModifier = -SvermConfig.JumpStaminaDiscount;
                m_jumpModifier = new Vector3(0f, SvermConfig.JumpBonus, 0f);
            }
            else
            {
                // Reset explicitly, so a state without the surge drops the earlier bonuses.
                m_runStaminaDrainModifier = 0f;
                m_jumpStaminaUseModifier = 0f;
                m_jumpModifier = Vector3.zero;
            }

            // Carapace is an Eitr-regen rule alone; health regeneration stays at 1.
            float eitrBonus = SvermCarapace.GetEitrRegenBonus(state);
            // The Carapace bonus is added to a base of 1: a bonus of 0.3 gives a multiplier of
            // 1.3.
            m_eitrRegenMultiplier = 1f + eitrBonus;
            m_healthRegenMultiplier = 1f;

            // Replaced with a new list on each rebuild, so entries never pile up across state
            // changes.
            m_mods = new List<HitData.DamageModPair>
            {
                // Resistant to Pierce, immune to Poison.
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Immune }
            };
        }
    }

    // The timed transform.
    public class SE_SvermRavagerForm : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            m_name = "$rov_se_sverm_ravager_name";
            m_tooltip = "$rov_se_sverm_ravager_tooltip";
            // The duration is read at each Setup, so a config change applies from the next
            // transform.
            m_ttl = SvermConfig.RavagerDurationSeconds;
        }
    }

    public class SE_SvermRavagerCooldown : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            m_name = "$rov_se_sverm_ravagercd_name";
            m_tooltip = "$rov_se_sverm_ravagercd_tooltip";
            // The cooldown duration is likewise read at each Setup.
            m_ttl = SvermConfig.RavagerCooldownSeconds;
        }
    }

    public static class SvermStatusEffects
    {
        public static SE_SvermStats StatsSE { get; private set; }

        public static void RegisterStatusEffects()
        {
            // The first trophy or item prefab that has an icon wins; the icon is null if none
            // does.
            Sprite icon = GetItemIcon("TrophySeekerBrute") ?? GetItemIcon("TrophySeeker") ?? GetItemIcon("Chitin");

            var stats = ScriptableObject.CreateInstance<SE_SvermStats>();
            stats.name = "SE_SvermStats";
            stats.m_name = "$rov_se_sverm_stats_name";
            stats.m_icon = icon;
            var customStats = new CustomStatusEffect(stats, false);
            ItemManager.Instance.AddStatusEffect(customStats);
            // Keeps the instance the manager holds, cast back; it is null if that instance is not
            // an SE_SvermStats.
            StatsSE = customStats.StatusEffect as SE_SvermStats;

            var ravager = ScriptableObject.CreateInstance<SE_SvermRavagerForm>();
            ravager.name = "SE_SvermRavagerForm";
            ravager.m_name = "$rov_se_sverm_ravager_name";
            ravager.m_icon = icon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(ravager, false));

            var cooldown = ScriptableObject.CreateInstance<SE_SvermRavagerCooldown>();
            cooldown.name = "SE_SvermRavagerCooldown";
            cooldown.m_name = "$rov_se_sverm_ravagercd_name";
            cooldown.m_icon = icon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cooldown, false));
        }

        private static Sprite GetItemIcon(string prefabName)
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Any missing link in the prefab, item data or icon chain gives null rather than an
            // exception.
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return null;
            if (item.m_itemData.m_shared.m_icons == null || item.m_itemData.m_shared.m_icons.Length == 0) return null;
            return item.m_itemData.m_shared.m_icons[0];
        }
    }
}

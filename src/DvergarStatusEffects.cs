using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Permanent Dvergar stats buff: trims attack stamina for pickaxe swings and for
    /// swings with an affinity weapon.
    /// </summary>
    public class SE_DvergarStats : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_DvergarStats";
            m_name = "$rov_se_dvergar_stats_name";
            m_tooltip = "$rov_se_dvergar_stats_tooltip";
        }

        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);

            if (!(m_character is Player player) || player != Player.m_localPlayer || !DvergarRace.IsDvergar())
                return;

            int state = BossProgressionManager.GetCurrentProgressionState();
            var item = Traverse.Create(player).Field<ItemDrop.ItemData>("m_rightItem").Value;
            if (item == null || item.m_shared == null)
                return;

            var skill = item.m_shared.m_skillType;

            // Pickaxe swings: the mining affinity trims stamina per swing.
            if (skill == Skills.SkillType.Pickaxes)
            {
                if (DvergarProgression.GetRules(state).MiningAffinity)
                {
                    staminaUse = Mathf.Max(0f,
                        staminaUse * (1f - DvergarConfig.MiningStaminaPercent));
                }
                return;
            }

            // Affinity-weapon swings cost a percentage less plus a flat reduction.
            DvergarConfig.WeaponAffinity? rule = DvergarProgression.GetAffinity(skill, state);
            if (!rule.HasValue)
                return;

            staminaUse = Mathf.Max(0f,
                staminaUse * (1f - rule.Value.StaminaPercent) - rule.Value.StaminaFlat);
        }
    }

    /// <summary>
    /// Marker status effect on the caster while the runic overcharge is armed.
    /// </summary>
    public class SE_DvergarOvercharge : StatusEffect
    {
    }

    /// <summary>
    /// Status effect used as a visible cooldown icon for Dvergar abilities.
    /// </summary>
    public class SE_DvergarAbilityCooldown : StatusEffect
    {
    }

    /// <summary>Registers Dvergar race status effects.</summary>
    public static class DvergarStatusEffects
    {
        /// <summary>Shared Dvergar stats buff registered for the player.</summary>
        public static SE_DvergarStats StatsSE { get; private set; }

        /// <summary>Registers Dvergar status effects once at startup.</summary>
        public static void RegisterStatusEffects()
        {
            Sprite raceIcon = GetItemIcon("HelmetDverger")
                           ?? GetItemIcon("DvergrKeyFragment")
                           ?? GetItemIcon("Copper");

            var statsSE = ScriptableObject.CreateInstance<SE_DvergarStats>();
            statsSE.name = "SE_DvergarStats";
            statsSE.m_name = "$rov_se_dvergar_stats_name";
            statsSE.m_icon = raceIcon;
            var statsWrapper = new CustomStatusEffect(statsSE, fixReference: false);
            ItemManager.Instance.AddStatusEffect(statsWrapper);

            StatsSE = statsWrapper.StatusEffect as SE_DvergarStats;

            // Runic overcharge marker.
            var overchargeSe = ScriptableObject.CreateInstance<SE_DvergarOvercharge>();
            overchargeSe.name = "SE_DvergarOvercharge";
            overchargeSe.m_name = "$rov_se_dvergar_overcharge_name";
            overchargeSe.m_tooltip = "$rov_se_dvergar_overcharge_tooltip";
            overchargeSe.m_icon = GetItemIcon("Eitr") ?? raceIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(overchargeSe, fixReference: false));

            // Ability cooldown icons.
            var pingCooldownSe = ScriptableObject.CreateInstance<SE_DvergarAbilityCooldown>();
            pingCooldownSe.name = "SE_DvergarRunicPingCooldown";
            pingCooldownSe.m_name = "$rov_se_dvergar_pingcd_name";
            pingCooldownSe.m_tooltip = "$rov_se_dvergar_pingcd_tooltip";
            pingCooldownSe.m_icon = GetItemIcon("DvergrKeyFragment") ?? raceIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(pingCooldownSe, fixReference: false));

            var overchargeCooldownSe = ScriptableObject.CreateInstance<SE_DvergarAbilityCooldown>();
            overchargeCooldownSe.name = "SE_DvergarOverchargeCooldown";
            overchargeCooldownSe.m_name = "$rov_se_dvergar_overchargecd_name";
            overchargeCooldownSe.m_tooltip = "$rov_se_dvergar_overchargecd_tooltip";
            overchargeCooldownSe.m_icon = GetItemIcon("Eitr") ?? raceIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(overchargeCooldownSe, fixReference: false));
        }

        /// <summary>
        /// Shows a cooldown icon on the local player for the given number of seconds,
        /// restarting any icon of the same effect that is still running.
        /// </summary>
        public static void ApplyCooldownIcon(string effectName, float seconds)
        {
            if (Player.m_localPlayer == null || seconds <= 0f)
            {
                return;
            }
            int hash = effectName.GetStableHashCode();
            SEMan seMan = Player.m_localPlayer.GetSEMan();
            seMan.RemoveStatusEffect(hash, true);
            seMan.AddStatusEffect(hash, resetTime: true, 0, 0f, -1);
            StatusEffect applied = seMan.GetStatusEffect(hash);
            if (applied != null)
            {
                applied.m_ttl = seconds;
            }
        }

        static Sprite GetItemIcon(string prefabName)
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName)?.gameObject;
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
            {
                return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }
    }
}

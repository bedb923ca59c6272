/*
 * Defines the Trenta stats status effect and a plain cooldown status effect type, and registers
 * three effects with Jötunn: the stats effect and two ability cooldown markers. The stats effect
 * sets damage resistances and weaknesses when it is set up, and scales armour with missing health
 * once a progression state is reached. ApplyCooldownIcon restarts a registered cooldown effect on
 * the local player with a chosen duration, so RegisterStatusEffects must run before it is called.
 */
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RacesOfValheim
{
    public class SE_TrentaStats : SE_Stats
    {
        /// <summary>
        /// The modifiers are rebuilt on every Setup. Poison immunity is added only if the
        /// progression state is high enough at that moment; a later rise in state does not add it
        /// to an effect that is already running.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_TrentaStats";
            m_name = "$rov_se_trenta_stats_name";
            m_tooltip = "$rov_se_trenta_stats_tooltip";

            m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Lightning,
                    m_modifier = HitData.DamageModifier.Resistant
                },
                new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Spirit,
                    m_modifier = HitData.DamageModifier.Resistant
                },
                new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Fire,
                    m_modifier = HitData.DamageModifier.Weak
                },
                new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Slash,
                    m_modifier = HitData.DamageModifier.Weak
                }
            };

            if (BossProgressionManager.GetCurrentProgressionState() >= TrentaConfig.BonemassDefeatedState)
            {
                m_mods.Add(new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Poison,
                    m_modifier = HitData.DamageModifier.Immune
                });
            }
        }


        public override void ModifyArmorMods(ref float armor)
        {
            base.ModifyArmorMods(ref armor);

            Player player = m_character as Player;
            // Only the local player's own armour is changed, because the race and progression
            // checks below read local state.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (!TrentaRace.IsTrenta())
            {
                return;
            }

            if (BossProgressionManager.GetCurrentProgressionState() < TrentaConfig.ModerDefeatedState)
            {
                return;
            }

            float maxHealth = player.GetMaxHealth();
            // Guards the division below against a zero or negative maximum.
            if (maxHealth <= 0f)
            {
                return;
            }

            // The bonus scales with the fraction of health missing. At 25 of 100 health the
            // fraction is 0.75, so a maximum bonus of 0.4 multiplies armour by 1.3. At full health
            // the factor is 1.
            float lowHealthFraction = Mathf.Clamp01(1f - (player.GetHealth() / maxHealth));
            armor *= 1f + (TrentaConfig.LastStandMaxArmorBonus * lowHealthFraction);
        }
    }

    /// <summary>
    /// Adds no behaviour to StatusEffect; it gives the cooldown markers their own type.
    /// </summary>
    public class SE_TrentaAbilityCooldown : StatusEffect
    {
    }

    public static class TrentaStatusEffects
    {
        public static SE_TrentaStats StatsSE
        {
            get;
            private set;
        }

        public static void RegisterStatusEffects()
        {
            SE_TrentaStats statsDef = ScriptableObject.CreateInstance<SE_TrentaStats>();
            statsDef.name = "SE_TrentaStats";
            statsDef.m_name = "$rov_se_trenta_stats_name";
            statsDef.m_icon = GetItemIcon("Wood");

            // StatsSE keeps the effect object from the registered wrapper, and TrentaRace.Update
            // tests it before adding the effect by its name hash.
            CustomStatusEffect statsCustom = new CustomStatusEffect(statsDef, false);
            ItemManager.Instance.AddStatusEffect(statsCustom);
            StatsSE = statsCustom.StatusEffect as SE_TrentaStats;

            SE_TrentaAbilityCooldown purpleRainCdSE = ScriptableObject.CreateInstance<SE_TrentaAbilityCooldown>();
            purpleRainCdSE.name = "SE_TrentaPurpleRainCooldown";
            purpleRainCdSE.m_name = "$rov_se_trenta_purpleraincd_name";
            purpleRainCdSE.m_tooltip = "$rov_se_trenta_purpleraincd_tooltip";
            // Falls back to the wood icon when the trophy prefab or its icon is missing.
            purpleRainCdSE.m_icon = GetItemIcon("TrophyGreydwarfShaman") ?? GetItemIcon("Wood");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(purpleRainCdSE, false));

            SE_TrentaAbilityCooldown portalCdSE = ScriptableObject.CreateInstance<SE_TrentaAbilityCooldown>();
            portalCdSE.name = "SE_TrentaPortalCooldown";
            portalCdSE.m_name = "$rov_se_trenta_portalcd_name";
            portalCdSE.m_tooltip = "$rov_se_trenta_portalcd_tooltip";
            portalCdSE.m_icon = GetItemIcon("Wood");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(portalCdSE, false));
        }

        /// <summary>
        /// Does nothing when there is no local player or the duration is zero or negative.
        /// </summary>
        public static void ApplyCooldownIcon(string effectName, float seconds)
        {
            if (Player.m_localPlayer == null || seconds <= 0f)
            {
                return;
            }

            int nameHash = effectName.GetStableHashCode();
            SEMan seMan = Player.m_localPlayer.GetSEMan();

            // Removing the effect first restarts it instead of leaving an existing timer running.
            // The time-to-live is then overwritten, so the icon counts down the given seconds. For
            // example, ApplyCooldownIcon("SE_TrentaPortalCooldown", 30) shows a fresh 30-second
            // countdown even if one was already active.
            seMan.RemoveStatusEffect(nameHash, true);
            seMan.AddStatusEffect(nameHash, true, 0, 0f, -1);

            StatusEffect effect = seMan.GetStatusEffect(nameHash);
            if (effect != null)
            {
                effect.m_ttl = seconds;
            }
        }

        /// <summary>
        /// Returns the first icon of the named item prefab. Returns null when the prefab, its
        /// ItemDrop or every icon is missing.
        /// </summary>
        private static Sprite GetItemIcon(string prefabName)
        {
            ItemDrop itemDrop = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            GameObject prefab = itemDrop?.gameObject;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_icons.Length > 0)
            {
                return drop.m_itemData.m_shared.m_icons[0];
            }

            return null;
        }
    }
}

/*
 * Defines the race's status effects as SE_Stats subclasses and registers one instance of each with
 * Jotunn. Each Setup fixes the internal name and localization keys; most also set constant
 * modifiers, while SE_AswidStats and SE_AswidSunlight derive theirs from config through
 * UpdateStats and Refresh. Registration creates each ScriptableObject, names it, fetches a trophy
 * icon from Jotunn's prefab cache and adds it as a CustomStatusEffect.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Base race effect; its speed, jump and poison values hold whatever the last UpdateStats call
    /// set, and ModifyAttack adds a form-dependent bonus.
    /// </summary>
    public class SE_AswidStats : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_AswidStats";
            m_name = "$rov_se_aswid_stats_name";
            m_tooltip = "$rov_se_aswid_stats_tooltip";
        }

        /// <summary>
        /// Recomputes the effect from the progression state: with SpeedBonusPerState 0.05 and
        /// NightMultiplier 2, state 3 gives 0.15 by day and 0.3 at night, for both speed and upward
        /// jump.
        /// </summary>
        public void UpdateStats(int state)
        {
            m_fallDamageModifier = -1f;

            // Speed and jump scale with the progression state; at night both are multiplied.

            float nightMult = EnvMan.instance != null && EnvMan.IsNight() ? AswidConfig.NightMultiplier.Value : 1f;
            m_speedModifier = AswidConfig.SpeedBonusPerState.Value * state * nightMult;

            m_jumpModifier = new Vector3(0f, AswidConfig.SpeedBonusPerState.Value * state * nightMult, 0f);

            // From state 5 on: immune to poison. Below that the modifier list is cleared.

            if (state >= 5)
            {
                if (m_mods == null)
                    m_mods = new List<HitData.DamageModPair>();
                // Cleared before adding, so repeated calls keep a single poison entry instead of
                // piling up.
                m_mods.Clear();
                m_mods.Add(new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Poison,
                    m_modifier = HitData.DamageModifier.Immune
                });
            }
            else if (m_mods != null)
            {
                m_mods.Clear();
            }
        }

        /// <summary>
        /// Adds SurtlingFormDamageBonus to the hit's generic m_damage channel when the wielder is a
        /// Player with a networked ZDO and the rules for the current progression state grant
        /// surtling form.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);

            Player p = m_character as Player;
            if (p != null && p.GetComponent<ZNetView>() != null && p.GetComponent<ZNetView>().GetZDO() != null)
            {
                // Looked up on every attack, so a progression change takes effect on the next
                // swing.
                AswidProgression.AswidRules rules = AswidProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
                if (rules != null && rules.HasSurtlingForm)
                    hitData.m_damage.m_damage += AswidConfig.SurtlingFormDamageBonus.Value;
            }
        }
    }

    /// <summary>
    /// Only names and fall-damage removal are set; it carries no other modifiers.
    /// </summary>
    public class SE_BatForm : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_BatForm";
            m_name = "$rov_se_aswid_batform_name";
            m_tooltip = "$rov_se_aswid_batform_tooltip";

            m_fallDamageModifier = -1f;
        }
    }

    // Aswid penalties while in sunlight: reduced regen and movement speed.
    public class SE_AswidSunlight : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_AswidSunlight";
            m_name = "$rov_se_aswid_sunlight_name";
            m_tooltip = "$rov_se_aswid_sunlight_tooltip";
            // Pulled from config right away, so a freshly applied effect uses current settings.
            Refresh();
        }

        // Config values are read at apply time, not bind time.
        public void Refresh()
        {
            // Penalties are subtracted from 1: a 0.25 penalty leaves a 0.75 regen multiplier, and
            // a penalty of 1 stops regen.
            m_healthRegenMultiplier = 1f - AswidConfig.SunHealthRegenPenalty.Value;
            m_staminaRegenMultiplier = 1f - AswidConfig.SunStaminaRegenPenalty.Value;

            m_speedModifier = -AswidConfig.SunSpeedPenalty.Value;
        }
    }

    /// <summary>
    /// Carries only its name and tooltip keys; it changes no stats.
    /// </summary>
    public class SE_AswidOpenSea : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_AswidOpenSea";
            m_name = "$rov_se_aswid_opensea_name";
            m_tooltip = "$rov_se_aswid_opensea_tooltip";

        }
    }

    // Mist form: no fall damage, immune to blunt, slash, pierce and poison.
    public class SE_MistForm : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_MistForm";
            m_name = "$rov_se_aswid_mistform_name";
            m_tooltip = "$rov_se_aswid_mistform_tooltip";

            m_fallDamageModifier = -1f;

            // A new list is built on every Setup, so the four immunities replace any list the
            // instance held.
            m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Immune },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Immune },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Immune },
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Immune }
            };
        }
    }

    /// <summary>
    /// A two-second marker with a name but no tooltip or icon; it expires on its own after m_ttl.
    /// </summary>
    public class SE_AswidSensesMark : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_AswidSensesMark";
            m_name = "$rov_se_aswid_sensed_name";
            m_tooltip = "";
            m_ttl = 2f;
            m_icon = null;
        }
    }

    public class SE_SuperhumanSenses : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_SuperhumanSenses";
            m_name = "$rov_se_aswid_auspex_name";
            m_tooltip = "$rov_se_aswid_auspex_tooltip";
        }
    }

    public class AswidStatusEffects
    {
        /// <summary>
        /// Each effect is registered under the same name its Setup assigns; when a trophy prefab is
        /// not in Jotunn's cache, that effect's icon is null.
        /// </summary>
        public static void RegisterStatusEffects()
        {
            SE_AswidStats stats = ScriptableObject.CreateInstance<SE_AswidStats>();
            stats.name = "SE_AswidStats";
            stats.m_icon = GetTrophyIcon("TrophyDeathsquito");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stats, false));

            SE_BatForm batForm = ScriptableObject.CreateInstance<SE_BatForm>();
            batForm.name = "SE_BatForm";
            batForm.m_icon = GetTrophyIcon("TrophyDeathsquito");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(batForm, false));

            SE_AswidSunlight sunlight = ScriptableObject.CreateInstance<SE_AswidSunlight>();
            sunlight.name = "SE_AswidSunlight";
            sunlight.m_icon = GetTrophyIcon("TrophySurtling");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(sunlight, false));

            SE_AswidOpenSea openSea = ScriptableObject.CreateInstance<SE_AswidOpenSea>();
            openSea.name = "SE_AswidOpenSea";
            openSea.m_icon = GetTrophyIcon("TrophySerpent");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(openSea, false));

            SE_MistForm mistForm = ScriptableObject.CreateInstance<SE_MistForm>();
            mistForm.name = "SE_MistForm";
            mistForm.m_icon = GetTrophyIcon("TrophyWraith");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(mistForm, false));

            SE_AswidSensesMark sensesMark = ScriptableObject.CreateInstance<SE_AswidSensesMark>();
            sensesMark.name = "SE_AswidSensesMark";
            // Name and lifetime are set here as well as in Setup, so the registered object already
            // carries them; it gets no icon.
            sensesMark.m_name = "$rov_se_aswid_sensed_name";
            sensesMark.m_ttl = 2f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(sensesMark, false));

            SE_SuperhumanSenses senses = ScriptableObject.CreateInstance<SE_SuperhumanSenses>();
            senses.name = "SE_SuperhumanSenses";
            senses.m_icon = GetTrophyIcon("TrophyWolf");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(senses, false));
        }

        private static Sprite GetTrophyIcon(string prefabName)
        {
            // Takes the first icon of the trophy's shared item data; the null-conditional yields
            // null when the cache has no such ItemDrop.
            return PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName)?.m_itemData.m_shared.m_icons[0];
        }
    }
}

using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace RacesOfValheim
{
    // Skadi's form status. Its presence is the marker the race reads; its stats are given by
    // the stats effect below.
    public class SE_SkadiForm : StatusEffect { }

    // The cooldown on her ability. Nothing but a timer.
    public class SE_SkadiAbilityCooldown : StatusEffect { }

    // What her form actually does for her, read off the progression: the frost resistance she
    // wears, and the multiplier on how fast her Eitr comes back.
    public class SE_SkadiStats : SE_Stats
    {
        // The last values we were called with, so UpdateStats can skip the rebuild on frames
        // where nothing has changed — which is most frames.
        private bool statsApplied;
        private float appliedFrostResistance;
        private float appliedEitrRegenMultiplier;

        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_SkadiStats";
            m_name = "$rov_se_skadi_aura_name";
            m_tooltip = "$rov_se_skadi_aura_tooltip";
        }

        // Called every frame by the race. Does nothing once the values are unchanged.
        public void UpdateStats(SkadiProgression.FormRules rules)
        {
            if (statsApplied && rules.FrostResistance == appliedFrostResistance && rules.EitrRegenMultiplier == appliedEitrRegenMultiplier)
                return;

            statsApplied = true;
            appliedFrostResistance = rules.FrostResistance;
            appliedEitrRegenMultiplier = rules.EitrRegenMultiplier;

            m_mods = new List<HitData.DamageModPair>();
            // Full resistance makes her immune to frost; half of it makes her resistant.
            if (rules.FrostResistance >= 1f)
            {
                m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Immune });
            }
            else if (rules.FrostResistance >= 0.5f)
            {
                m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
            }

            m_eitrRegenMultiplier = rules.EitrRegenMultiplier;
        }
    }
}

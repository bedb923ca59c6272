using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Sverm standing status effect <c>SE_SvermStats</c>: carry weight,
    /// fall-damage modifier, metabolic surge movement discounts, Eitr regen,
    /// and slash resistance / lightning immunity.
    ///
    /// <para>The phase-dependent values are recomputed in
    /// <see cref="UpdateStatusEffect"/> against
    /// <see cref="BossProgressionManager.GetCurrentProgressionState"/>, and only
    /// when the phase has changed.</para>
    /// </summary>
    public class SE_SvermStats : SE_Stats
    {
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
            RebuildForState();
        }

        private void RebuildForState()
        {
            int phase = BossProgressionManager.GetCurrentProgressionState();
            if (phase == m_appliedState)
            {
                return;
            }

            m_appliedState = phase;
            SvermProgression.SvermRules rules = SvermProgression.GetRules(phase);

            m_addMaxCarryWeight = rules.CarryWeightBonus;
            m_fallDamageModifier = rules.FallDamageModifier;

            // Metabolic surge: cheaper running and jumping, and a higher jump.
            if (rules.MetabolicSurge)
            {
                m_runStaminaDrainModifier = -SvermConfig.RunStaminaDiscount;
                m_jumpStaminaUseModifier = -SvermConfig.JumpStaminaDiscount;
                m_jumpModifier = new Vector3(0f, SvermConfig.JumpBonus, 0f);
            }
            else
            {
                m_runStaminaDrainModifier = 0f;
                m_jumpStaminaUseModifier = 0f;
                m_jumpModifier = Vector3.zero;
            }

            float eitrRegenBonus = SvermCarapace.GetEitrRegenBonus(phase);
            m_eitrRegenMultiplier = 1f + eitrRegenBonus;

            m_healthRegenMultiplier = 1f;

            // Carapace: resistant to slash, immune to lightning.
            m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Slash,
                    m_modifier = HitData.DamageModifier.Resistant
                },
                new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Lightning,
                    m_modifier = HitData.DamageModifier.Immune
                }
            };
        }
    }
}

/*
 * A skeleton stats effect that matches its health regen multiplier and damage modifiers to the
 * boss progression state. Setup and every update call RebuildForState. That method compares the
 * current state with the one it last applied and rebuilds only when the two differ, so the
 * per-frame cost is one state read and one comparison.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    public class SE_SkeletonStats : SE_Stats
    {
        /// <summary>
        /// Starts at -1, so the first rebuild runs unless the progression state itself is -1.
        /// </summary>
        private int m_appliedState = -1;

        public override void Setup(Character character)
        {
            base.Setup(character);
            RebuildForState();
        }

        // Rebuild the stats whenever the progression state changes.
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            RebuildForState();
        }

        private void RebuildForState()
        {
            int state = BossProgressionManager.GetCurrentProgressionState();
            if (state == m_appliedState)
                return;

            m_appliedState = state;

            SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(state);

            // Without enhanced regen the multiplier is 1, so health regen is left unchanged.
            m_healthRegenMultiplier = rules.EnhancedRegen
                ? SkeletonConfig.EnhancedRegenHealthMultiplier.Value
                : 1f;

            // Skeletons resist pierce and slash and are weak to blunt.
            m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash,  m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt,  m_modifier = HitData.DamageModifier.Weak },
            };

            if (rules.PoisonImmunity)
            {
                // The modifier list is rebuilt from scratch on every state change, so the poison
                // immunity entry cannot pile up and disappears when a later state no longer grants
                // it.
                m_mods.Add(new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Poison,
                    m_modifier = HitData.DamageModifier.Immune,
                });
            }
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Translates the boss-progression world state (1..8) into a concrete set of
    /// Dvergar race effects.
    /// </summary>
    public static class DvergarProgression
    {
        /// <summary>All resolved Dvergar effects for a given progression state.</summary>
        public struct DvergarRules
        {
            public float HealthMalus;
            public float ElementalDamage;
            public List<DvergarConfig.WeaponAffinity> Affinities;
            public bool MiningAffinity;
            public float SmithingDiscount;

            public float TraderBuyDiscount;
            public float TraderSellBonus;
            // Runic powers.
            public bool RunicPing;
            public bool RunicOvercharge;
        }

        // Per-state cache: the damage, stamina and cost hooks call GetRules repeatedly.
        // States are ints 1..8, so an array cache is a single index.
        private static readonly DvergarRules[] cache = new DvergarRules[9];
        private static readonly bool[] cached = new bool[9];
        // Config values the cached entries were built with.
        private static float cachedDamagePercent;
        private static float cachedStaminaPercent;
        private static float cachedElementalPerState;

        /// <summary>Resolves the full rule set for one of the eight world states.</summary>
        public static DvergarRules GetRules(int state)
        {
            state = Mathf.Clamp(state, 1, 8);
            float damagePercent = DvergarConfigManagement.WeaponAffinityDamagePercent.Value;
            float staminaPercent = DvergarConfigManagement.WeaponAffinityStaminaPercent.Value;
            float elementalPerState = DvergarConfig.ElementalDamagePerState;
            if (damagePercent != cachedDamagePercent || staminaPercent != cachedStaminaPercent || elementalPerState != cachedElementalPerState)
            {
                System.Array.Clear(cached, 0, cached.Length);
                cachedDamagePercent = damagePercent;
                cachedStaminaPercent = staminaPercent;
                cachedElementalPerState = elementalPerState;
            }
            if (cached[state])
            {
                return cache[state];
            }

            List<DvergarConfig.WeaponAffinity> affinities = new List<DvergarConfig.WeaponAffinity>();
            foreach (DvergarConfig.WeaponAffinity rule in DvergarConfig.WeaponAffinities)
            {
                if (state >= rule.UnlockState)
                {
                    DvergarConfig.WeaponAffinity scaled = rule;
                    scaled.DamagePercent = damagePercent;
                    scaled.StaminaPercent = staminaPercent;
                    affinities.Add(scaled);
                }
            }

            DvergarRules rules = new DvergarRules
            {
                HealthMalus = DvergarConfig.Lookup(DvergarConfig.HealthMalusByState, state),
                ElementalDamage = elementalPerState * state,
                Affinities = affinities,
                MiningAffinity = state >= DvergarConfig.MiningAffinityState,
                SmithingDiscount = DvergarConfig.Lookup(DvergarConfig.SmithingDiscountByState, state),
                TraderBuyDiscount = DvergarConfig.Lookup(DvergarConfig.TraderBuyDiscountByState, state),
                TraderSellBonus = DvergarConfig.Lookup(DvergarConfig.TraderSellBonusByState, state),
                RunicPing = state >= DvergarConfig.RunicPingState,
                RunicOvercharge = state >= DvergarConfig.RunicOverchargeState,
            };
            cache[state] = rules;
            cached[state] = true;
            return rules;
        }

        /// <summary>Rules for the world's current boss-progression state.</summary>
        public static DvergarRules Current
        {
            get { return GetRules(BossProgressionManager.GetCurrentProgressionState()); }
        }

        /// <summary>
        /// Returns the affinity rule unlocked at the given state for the supplied weapon
        /// skill, or null when no affinity applies.
        /// </summary>
        public static DvergarConfig.WeaponAffinity? GetAffinity(Skills.SkillType skill, int state)
        {
            DvergarRules rules = GetRules(state);
            foreach (DvergarConfig.WeaponAffinity rule in rules.Affinities)
            {
                if (rule.Skill == skill)
                {
                    return rule;
                }
            }
            return null;
        }
    }
}

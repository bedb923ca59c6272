/*
 * Turns a progression state into the Sverm traits held in SvermRules. Each trait either switches
 * on once the state reaches a threshold from SvermConfig, or grows with how far past that
 * threshold the state is. GetRules builds a state's rules from the config values the first time
 * that state is asked for, and returns the stored copy on every later call. Current feeds it the
 * state BossProgressionManager reports.
 */
using UnityEngine;

namespace RacesOfValheim
{
    // Sverm's traits, worked out one progression state at a time (1-8, from
    // BossProgressionManager) and cached once computed. At state 8 the fire
    // weakness flips to a resistance.
    public static class SvermProgression
    {
        public struct SvermRules
        {
            public float BluntWeakness;
            public float FireWeakness;       // negative = resistance

            public float ClawDamagePercent;

            public bool MetabolicSurge;
            public float CarryWeightBonus;

            public bool SeedsEdible;

            public bool SensoryAntennae;

            public float VenomOnHit;
            public float AcidHemolymph;
            public float FallDamageModifier;

            public float SpineSize;

            public bool RavagerForm;
            public float BodyScale;

            public float CarapaceRegenPerSecond;

            public bool Emberform;
        }

        /// <summary>
        /// Indexed directly by state, so slot 0 is never used. cached marks which slots hold
        /// computed rules, because a default SvermRules looks the same as an empty slot.
        /// </summary>
        private static readonly SvermRules[] cache = new SvermRules[9];
        private static readonly bool[] cached = new bool[9];

        public static SvermRules GetRules(int state)
        {
            // Out-of-range states fold into 1..8, so state 0 or 12 returns the rules of 1 or 8 and
            // the array index stays valid.
            state = Mathf.Clamp(state, 1, 8);
            if (cached[state]) return cache[state];

            bool hot = state >= SvermConfig.AnnealedChitinState;

            // Stacking traits gain one step per state from their threshold on: with
            // VenomGlandsState at 5, state 7 gives 3 × VenomPerState. SpineSize checks the
            // full-wingspan threshold first, so the full size wins over the small one.
            SvermRules r = new SvermRules
            {
                BluntWeakness = SvermConfig.BluntWeakness,
                FireWeakness = hot ? -SvermConfig.FireResistanceAtFader : SvermConfig.FireWeakness,

                ClawDamagePercent = SvermConfig.ClawDamagePercentByState[state],

                MetabolicSurge = state >= SvermConfig.MetabolicSurgeState,
                CarryWeightBonus = state >= SvermConfig.VentralPouchesState ? SvermConfig.CarryWeightBonus : 0f,

                SeedsEdible = state >= SvermConfig.SeedsEdibleState,

                SensoryAntennae = state >= SvermConfig.SensoryAntennaeState,

                VenomOnHit = state >= SvermConfig.VenomGlandsState ? SvermConfig.VenomPerState * (state - SvermConfig.VenomGlandsState + 1) : 0f,

                AcidHemolymph = state >= SvermConfig.AcidHemolymphState ? SvermConfig.HemolymphPerState * (state - SvermConfig.AcidHemolymphState + 1) : 0f,

                FallDamageModifier = state >= SvermConfig.VestigialWingsState ? -1f : 0f,

                SpineSize = state >= SvermConfig.FullWingspanState ? SvermConfig.SpineSizeFull : state >= SvermConfig.VestigialWingsState ? SvermConfig.SpineSizeSmall : 0f,

                RavagerForm = state >= SvermConfig.RavagerFormState,

                BodyScale = state >= SvermConfig.SurrenalGlandsState ? SvermConfig.BodyScaleAtQueen : 1f,

                CarapaceRegenPerSecond = state >= SvermConfig.CarapaceRegenState ? SvermConfig.CarapaceRegenPerSecond : 0f,

                Emberform = hot
            };

            cache[state] = r;
            cached[state] = true;
            return r;
        }

        public static SvermRules Current => GetRules(BossProgressionManager.GetCurrentProgressionState());
    }
}

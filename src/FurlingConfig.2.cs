/*
 * Declares the Furling race's tunable numbers as BepInEx config entries. Bind registers each one
 * under a titled section in the given ConfigFile, with a default value and an allowed range. The
 * public static fields are null until Bind has run, so Bind must come before any code reads them.
 * The section and key strings together name each entry in the config file, so renaming either one
 * starts a new entry at its default and leaves the old value behind.
 */
using BepInEx.Configuration;

namespace RacesOfValheim
{
    public static class FurlingConfig
    {
        /// <summary>
        /// Every ConfigEntry field below is set by Bind and nowhere else in this class.
        /// </summary>
        public static ConfigEntry<float> RunSpeedBonus;
        public static ConfigEntry<float> WeaponSkillXPMultiplier;
        public static ConfigEntry<float> IgniteOnHitMinFireDamage;
        public static ConfigEntry<float> StealthNoiseRangeThreshold;
        public static ConfigEntry<float> WickermanFireResistMultiplier;
        public static ConfigEntry<float> PoisonResistMultiplier;
        public static ConfigEntry<float> FireArrowMinDamage;
        public static ConfigEntry<float> TrophyDropMultiplier;
        public static ConfigEntry<float> TrophyDoublingRadius;
        public static ConfigEntry<int> CoinsPerStarMin;
        public static ConfigEntry<int> CoinsPerStarMax;
        public static ConfigEntry<float> PlainsSkillXPMultiplier;
        public static ConfigEntry<float> EitrFoodDigestionSlowdown;

        /// <summary>
        /// Bind assigns each field once, but a second call would rebind the same section and key
        /// pairs on the same file.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // AcceptableValueRange makes BepInEx keep a loaded or set value within the bounds. For
            // example, a Run Speed Bonus of 1.5 in the file is held at 1.
            RunSpeedBonus = config.Bind("Furling - Passive Combat", "Run Speed Bonus",
                0.10f, new ConfigDescription("Move speed multiplier bonus, always active.",
                    new AcceptableValueRange<float>(0f, 1f)));
            WeaponSkillXPMultiplier = config.Bind("Furling - Passive Combat", "Weapon Skill XP Multiplier",
                2f, new ConfigDescription("Multiplies XP gain for every weapon skill, always active.",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            IgniteOnHitMinFireDamage = config.Bind("Furling - Passive Combat", "Ignite On Hit Min Fire Damage",
                10f, new ConfigDescription("Minimum fire damage added to a physical hit, tier 8+ (Through Fire and Flames).",
                    new AcceptableValueRange<float>(0f, 100f)));
            StealthNoiseRangeThreshold = config.Bind("Furling - Master of Shadows", "Noise Range Threshold",
                15f, new ConfigDescription("Noise events at or below this range are suppressed entirely, tier 2+.",
                    new AcceptableValueRange<float>(0f, 50f)));
            // The range of 0 to 1 lets this multiplier only lower or keep the incoming value,
            // never raise it. Poison Resist below uses the same bounds.
            WickermanFireResistMultiplier = config.Bind("Furling - The Wickerman", "Fire Resist Multiplier",
                0.5f, new ConfigDescription("Multiplies incoming fire damage, tier 3+ (full immunity replaces this at tier 8+).",
                    new AcceptableValueRange<float>(0f, 1f)));
            PoisonResistMultiplier = config.Bind("Furling - The Wickerman", "Poison Resist Multiplier",
                0.5f, new ConfigDescription("Multiplies incoming poison damage, tier 3+ and tier 8+.",
                    new AcceptableValueRange<float>(0f, 1f)));
            FireArrowMinDamage = config.Bind("Furling - The Wickerman", "Fire Arrow Min Damage",
                22f, new ConfigDescription("Minimum fire damage added to bow attacks, tier 3+.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // The lower bound of 1 means this setting can never reduce a drop count.
            TrophyDropMultiplier = config.Bind("Furling - Grave Robber", "Trophy Drop Multiplier",
                2f, new ConfigDescription("Multiplies trophy drop counts from non-boss kills within range, tier 5+.",
                    new AcceptableValueRange<float>(1f, 5f)));
            TrophyDoublingRadius = config.Bind("Furling - Grave Robber", "Trophy Doubling Radius",
                25f, new ConfigDescription("Meters from the player a kill must be within for its trophy drops to be doubled.",
                    new AcceptableValueRange<float>(1f, 100f)));
            // The coin bounds are integers. Min and Max are bound as two separate entries, each
            // with its own range.
            CoinsPerStarMin = config.Bind("Furling - Grave Robber", "Coins Per Star Min",
                1, new ConfigDescription("Minimum bonus coins dropped, per star the kill had.",
                    new AcceptableValueRange<int>(0, 50)));
            CoinsPerStarMax = config.Bind("Furling - Grave Robber", "Coins Per Star Max",
                25, new ConfigDescription("Maximum bonus coins dropped, per star the kill had.",
                    new AcceptableValueRange<int>(0, 100)));
            PlainsSkillXPMultiplier = config.Bind("Furling - The King Is Dead", "Plains Skill XP Multiplier",
                2f, new ConfigDescription("Multiplies XP gain for every skill while standing in the Plains biome, tier 6+.",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            // The lower bound of 0.1 stops this value from reaching zero.
            EitrFoodDigestionSlowdown = config.Bind("Furling - In the Mist", "Eitr Food Digestion Slowdown",
                0.5f, new ConfigDescription("Fraction of normal speed at which eitr (blue) food is consumed, tier 7+ (0.5 = lasts twice as long).",
                    new AcceptableValueRange<float>(0.1f, 1f)));
        }
    }
}

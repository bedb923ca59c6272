/*
 * Binds the Furling race's settings to the BepInEx config file under one section per ability. Bind
 * must run before any entry is read, because the static fields stay null until then. Each entry
 * has a default and an AcceptableValueRange that BepInEx uses to keep values inside it.
 */
using BepInEx.Configuration;
using System;

namespace RacesOfValheim
{
	public static class FurlingConfig
	{
		/// <summary>
		/// A fraction: the default 0.1 means ten percent faster, and the range caps it at double
		/// speed.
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

		public static void Bind(ConfigFile config)
		{
			RunSpeedBonus = config.Bind("Furling - Passive Combat", "Run Speed Bonus", 0.1f,
				new ConfigDescription("Move speed multiplier bonus, always active.", new AcceptableValueRange<float>(0f, 1f)));

			// Example: at the default 2, a weapon hit worth 1 XP gives 2; the range allows half up
			// to five times.
			WeaponSkillXPMultiplier = config.Bind("Furling - Passive Combat", "Weapon Skill XP Multiplier", 2f,
				new ConfigDescription("Multiplies XP gain for every weapon skill, always active.", new AcceptableValueRange<float>(0.5f, 5f)));

			IgniteOnHitMinFireDamage = config.Bind("Furling - Passive Combat", "Ignite On Hit Min Fire Damage", 10f,
				new ConfigDescription("Minimum fire damage added to a physical hit, tier 8+ (Through Fire and Flames).", new AcceptableValueRange<float>(0f, 100f)));

			// Example: at the default 15, a noise of range 15 is dropped and one of range 16 is
			// not.
			StealthNoiseRangeThreshold = config.Bind("Furling - Master of Shadows", "Noise Range Threshold", 15f,
				new ConfigDescription("Noise events at or below this range are suppressed entirely, tier 2+.", new AcceptableValueRange<float>(0f, 50f)));

			// Below 1 cuts damage: the default 0.5 turns a 40-point fire hit into 20, and 0 blocks
			// fire entirely.
			WickermanFireResistMultiplier = config.Bind("Furling - The Wickerman", "Fire Resist Multiplier", 0.5f,
				new ConfigDescription("Multiplies incoming fire damage, tier 3+ (full immunity replaces this at tier 8+).", new AcceptableValueRange<float>(0f, 1f)));

			PoisonResistMultiplier = config.Bind("Furling - The Wickerman", "Poison Resist Multiplier", 0.5f,
				new ConfigDescription("Multiplies incoming poison damage, tier 3+ and tier 8+.", new AcceptableValueRange<float>(0f, 1f)));

			FireArrowMinDamage = config.Bind("Furling - The Wickerman", "Fire Arrow Min Damage", 22f,
				new ConfigDescription("Minimum fire damage added to bow attacks, tier 3+.", new AcceptableValueRange<float>(0f, 100f)));

			// The range starts at 1, so this setting can only keep or raise trophy counts.
			TrophyDropMultiplier = config.Bind("Furling - Grave Robber", "Trophy Drop Multiplier", 2f,
				new ConfigDescription("Multiplies trophy drop counts from non-boss kills within range, tier 5+.", new AcceptableValueRange<float>(1f, 5f)));

			TrophyDoublingRadius = config.Bind("Furling - Grave Robber", "Trophy Doubling Radius", 25f,
				new ConfigDescription("Meters from the player a kill must be within for its trophy drops to be doubled.", new AcceptableValueRange<float>(1f, 100f)));

			// Min and max are bound as separate entries with their own ranges.
			CoinsPerStarMin = config.Bind("Furling - Grave Robber", "Coins Per Star Min", 1,
				new ConfigDescription("Minimum bonus coins dropped, per star the kill had.", new AcceptableValueRange<int>(0, 50)));

			CoinsPerStarMax = config.Bind("Furling - Grave Robber", "Coins Per Star Max", 25,
				new ConfigDescription("Maximum bonus coins dropped, per star the kill had.", new AcceptableValueRange<int>(0, 100)));

			// Example: at the default 2, XP worth 3 in the Plains becomes 6; outside the Plains
			// this setting plays no part.
			PlainsSkillXPMultiplier = config.Bind("Furling - The King Is Dead", "Plains Skill XP Multiplier", 2f,
				new ConfigDescription("Multiplies XP gain for every skill while standing in the Plains biome, tier 6+.", new AcceptableValueRange<float>(0.5f, 5f)));

			// Example: food lasting 10 minutes lasts 20 at the default 0.5; the lower bound 0.1
			// stretches it to 100.
			EitrFoodDigestionSlowdown = config.Bind("Furling - In the Mist", "Eitr Food Digestion Slowdown", 0.5f,
				new ConfigDescription("Fraction of normal speed at which eitr (blue) food is consumed, tier 7+ (0.5 = lasts twice as long).", new AcceptableValueRange<float>(0.1f, 1f)));
		}
	}
}

/*
 * Declares every adjustable Trenta setting as a BepInEx ConfigEntry and assigns them all in one
 * Bind call. Each field stays null until Bind has run, and TrentaConfig's forwarding properties
 * depend on these fields. Each Bind call pairs a section and key with a default; all but the three
 * key bindings add an AcceptableValueRange that keeps the value within bounds. A value already
 * saved in the config file under the same section and key is loaded in place of the default, and
 * TrentaConfig reads these entries through properties that fetch Value on each access.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// All of Trenta's balance knobs, editable at runtime from the in-game configuration
/// menu.
/// </summary>
public static class TrentaConfigManagement
{
    // Keys
    public static ConfigEntry<KeyboardShortcut> PurpleRainKey;
    public static ConfigEntry<KeyboardShortcut> PortalKey;
    public static ConfigEntry<KeyboardShortcut> MuspellKey;

    // Photosynthesis
    public static ConfigEntry<float> PhotosynthesisStillnessSeconds;
    /// <summary>
    /// An integer entry, unlike its float neighbours, because it counts whole one-second ticks.
    /// </summary>
    public static ConfigEntry<int> PhotosynthesisHealSeconds;
    public static ConfigEntry<float> PhotosynthesisHealPercentPerSecond;
    public static ConfigEntry<float> PhotosynthesisRestBaseMinutes;
    public static ConfigEntry<float> PhotosynthesisRestMinutesPerBoss;

    // Purple Rain
    public static ConfigEntry<float> PurpleRainCooldown;
    /// <summary>
    /// Bound under the same section as PurpleRainCooldown but with its own key, so the two values
    /// are edited independently.
    /// </summary>
    public static ConfigEntry<float> MuspellPurpleRainCooldown;
    public static ConfigEntry<float> PurpleRainRadius;
    public static ConfigEntry<float> PurpleRainHealAmount;
    public static ConfigEntry<float> PurpleRainPoisonDamage;

    // Last Stand / Thorns
    public static ConfigEntry<float> LastStandMaxArmorBonus;
    public static ConfigEntry<float> ThornsReflectPercent;

    // Root of the Elder
    public static ConfigEntry<float> ElderRootHealth;
    public static ConfigEntry<float> ElderRootSelfHealDelay;
    public static ConfigEntry<float> ElderRootSelfHealPercentPerSecond;
    public static ConfigEntry<float> ElderRootRepairRadius;
    public static ConfigEntry<float> ElderRootRepairInterval;

    // Homecoming Portal
    public static ConfigEntry<float> PortalCooldown;
    public static ConfigEntry<float> PortalLifetime;
    public static ConfigEntry<float> PortalSpawnDistance;

    // Hornet's Nest
    public static ConfigEntry<float> HornetsNestDamagePerTick;
    public static ConfigEntry<float> HornetsNestTickInterval;
    public static ConfigEntry<float> HornetsNestEngageRadius;
    public static ConfigEntry<float> HornetsNestFollowSpeed;
    public static ConfigEntry<float> HornetsNestOrbitRadius;
    public static ConfigEntry<float> HornetsNestAttackHeight;

    // Muspell
    public static ConfigEntry<float> MuspellScale;
    public static ConfigEntry<float> MuspellStompDamage;
    public static ConfigEntry<float> MuspellStompRadius;
    public static ConfigEntry<float> MuspellSpikeDamage;
    public static ConfigEntry<float> MuspellSpikeVelocity;

    // Veg Diet
    public static ConfigEntry<float> FoodDurationMultiplier;

    /// <summary>
    /// Call once with the plugin's ConfigFile before any field is read. Section and key strings are
    /// the identity of each saved value. Renaming either leaves the old saved value behind, and the
    /// entry starts again from its default.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Key config
        PurpleRainKey = config.Bind(
            "Trenta - Keybinds",
            "Purple Rain",
            new KeyboardShortcut(KeyCode.G),
            new ConfigDescription("Casts Purple Rain, tier 3+."));
        // The key bindings default to G, H and J and carry no value range.
        PortalKey = config.Bind(
            "Trenta - Keybinds",
            "Homecoming Portal",
            new KeyboardShortcut(KeyCode.H),
            new ConfigDescription("Opens the Homecoming Portal pair, tier 6+."));
        MuspellKey = config.Bind(
            "Trenta - Keybinds",
            "Muspell Form",
            new KeyboardShortcut(KeyCode.J),
            new ConfigDescription("Transform into (or revert from) Muspell, tier 8."));
        
        // Photosynthesis
        PhotosynthesisStillnessSeconds = config.Bind(
            "Trenta - Photosynthesis", "Stillness Seconds", 10f,
            new ConfigDescription("Seconds standing still in daylight, out from under a roof, before healing begins.",
                new AcceptableValueRange<float>(1f, 60f)));
        // With the defaults of 8 ticks at 0.1 of max health each, a full cycle heals 8 × 0.1 = 80%
        // of max health.
        PhotosynthesisHealSeconds = config.Bind(
            "Trenta - Photosynthesis", "Heal Ticks", 8,
            new ConfigDescription("Number of 1-second heal ticks once it fires.",
                new AcceptableValueRange<int>(1, 30)));
        // A value of 0 makes every tick heal nothing; 1 would restore full health on a single
        // tick.
        PhotosynthesisHealPercentPerSecond = config.Bind(
            "Trenta - Photosynthesis", "Heal Percent Per Tick", 0.1f,
            new ConfigDescription("Fraction of max health healed per tick.",
                new AcceptableValueRange<float>(0f, 1f)));
        // Combined with the per-boss entry: with the defaults, a player with three bosses defeated
        // would get 5 + 3 × 1 = 8 minutes.
        PhotosynthesisRestBaseMinutes = config.Bind(
            "Trenta - Photosynthesis", "Rest Base Minutes", 5f,
            new ConfigDescription("Rested-buff duration granted at base tier.",
                new AcceptableValueRange<float>(0f, 60f)));
        PhotosynthesisRestMinutesPerBoss = config.Bind(
            "Trenta - Photosynthesis", "Rest Minutes Per Boss", 1f,
            new ConfigDescription("Extra Rested-buff minutes, per boss defeated.",
                new AcceptableValueRange<float>(0f, 10f)));

        // Purple Rain
        PurpleRainCooldown = config.Bind(
            "Trenta - Purple Rain", "Cooldown", 20f,
            new ConfigDescription("Seconds between casts in human form.",
                new AcceptableValueRange<float>(0f, 300f)));
        MuspellPurpleRainCooldown = config.Bind(
            "Trenta - Purple Rain", "Muspell Cooldown", 10f,
            new ConfigDescription("Seconds between casts while transformed into Muspell.",
                new AcceptableValueRange<float>(0f, 300f)));
        PurpleRainRadius = config.Bind(
            "Trenta - Purple Rain", "Radius", 8f,
            new ConfigDescription("Meters from the player the spray reaches.",
                new AcceptableValueRange<float>(1f, 30f)));
        // The heal and poison entries share the 0–200 range and the same default of 40, but they
        // are separate keys.
        PurpleRainHealAmount = config.Bind(
            "Trenta - Purple Rain", "Ally Heal Amount", 40f,
            new ConfigDescription("Flat heal applied to every ally hit.",
                new AcceptableValueRange<float>(0f, 200f)));
        PurpleRainPoisonDamage = config.Bind(
            "Trenta - Purple Rain", "Enemy Poison Damage", 40f,
            new ConfigDescription("Flat poison damage applied to every enemy hit.",
                new AcceptableValueRange<float>(0f, 200f)));

        // Last Stand / Thorns
        LastStandMaxArmorBonus = config.Bind(
            "Trenta - Last Stand & Thorns", "Last Stand Max Armor Bonus", 0.5f,
            new ConfigDescription("Armor multiplier bonus at near-zero health, tier 5+ (0.5 = +50%). Scales down to 0 at full health.",
                new AcceptableValueRange<float>(0f, 3f)));
        // At the default 0.2, a 100-damage hit reflects 20 back to the attacker.
        ThornsReflectPercent = config.Bind(
            "Trenta - Last Stand & Thorns", "Thorns Reflect Percent", 0.2f,
            new ConfigDescription("Fraction of every hit taken reflected back at the attacker, tier 5+.",
                new AcceptableValueRange<float>(0f, 1f)));
        
        // Root of the Elder
        ElderRootHealth = config.Bind(
            "Trenta - Root of the Elder", "Health", 300f,
            new ConfigDescription("Max structural health of the piece itself.",
                new AcceptableValueRange<float>(50f, 2000f)));
        // A delay of 0 lets self-healing start as soon as hits stop.
        ElderRootSelfHealDelay = config.Bind(
            "Trenta - Root of the Elder", "Self-Heal Delay", 10f,
            new ConfigDescription("Seconds without taking a hit before the piece starts healing itself.",
                new AcceptableValueRange<float>(0f, 60f)));
        // At the default 0.02 of 300 health, the piece regains 6 health per second, so refilling
        // from near zero takes about 50 seconds.
        ElderRootSelfHealPercentPerSecond = config.Bind(
            "Trenta - Root of the Elder", "Self-Heal Percent Per Second", 0.02f,
            new ConfigDescription("Fraction of max health regained per second once healing starts.",
                new AcceptableValueRange<float>(0f, 1f)));
        ElderRootRepairRadius = config.Bind(
            "Trenta - Root of the Elder", "Repair Radius", 5f,
            new ConfigDescription("Meters from the piece within which every player-built thing gets repaired.",
                new AcceptableValueRange<float>(1f, 30f)));
        // The 5-second floor keeps repair pulses from firing more often than that, however the
        // value is edited.
        ElderRootRepairInterval = config.Bind(
            "Trenta - Root of the Elder", "Repair Interval", 60f,
            new ConfigDescription("Seconds between repair pulses.",
                new AcceptableValueRange<float>(5f, 600f)));

        // Homecoming Portal
        PortalCooldown = config.Bind(
            "Trenta - Homecoming Portal", "Cooldown", 300f,
            new ConfigDescription("Seconds between casts, tier 6+.",
                new AcceptableValueRange<float>(0f, 3600f)));
        // The lifetime floor is 5 seconds, while the cooldown above may reach an hour.
        PortalLifetime = config.Bind(
            "Trenta - Homecoming Portal", "Lifetime", 30f,
            new ConfigDescription("Seconds the portal pair stays open.",
                new AcceptableValueRange<float>(5f, 300f)));
        PortalSpawnDistance = config.Bind(
            "Trenta - Homecoming Portal", "Spawn Distance", 2f,
            new ConfigDescription("Meters in front of the player the cast-side portal opens.",
                new AcceptableValueRange<float>(0.5f, 10f)));

        // Hornet's Nest
        HornetsNestDamagePerTick = config.Bind(
            "Trenta - Hornet’s Nest", "Damage Per Tick", 10f,
            new ConfigDescription("Poison and pierce damage dealt per sting, tier 7+.",
                new AcceptableValueRange<float>(0f, 50f)));
        // Every Hornet's Nest entry uses a section string with a typographic apostrophe (’).
        // Typing a plain apostrophe in any one of them would create a separate section. With the
        // defaults of 10 damage every 4 seconds, one engaged target takes 2.5 damage per second.
        HornetsNestTickInterval = config.Bind(
            "Trenta - Hornet’s Nest", "Tick Interval", 4f,
            new ConfigDescription("Seconds between stings on an engaged target.",
                new AcceptableValueRange<float>(0.5f, 20f)));
        HornetsNestEngageRadius = config.Bind(
            "Trenta - Hornet’s Nest", "Engage Radius", 6f,
            new ConfigDescription("Meters from the player within which a foe is engaged.",
                new AcceptableValueRange<float>(1f, 30f)));
        HornetsNestFollowSpeed = config.Bind(
            "Trenta - Hornet’s Nest", "Follow Speed", 8f,
            new ConfigDescription("Meters per second the nest moves to reach its target or resting orbit.",
                new AcceptableValueRange<float>(1f, 30f)));
        // A resting distance around the player, separate from the engage radius, which decides
        // when the nest leaves to attack.
        HornetsNestOrbitRadius = config.Bind(
            "Trenta - Hornet’s Nest", "Orbit Radius", 0.6f,
            new ConfigDescription("How tightly it hugs the player while at rest.",
                new AcceptableValueRange<float>(0.1f, 5f)));
        HornetsNestAttackHeight = config.Bind(
            "Trenta - Hornet’s Nest", "Attack Height", 1.5f,
            new ConfigDescription("Meters above a target it hovers while stinging.",
                new AcceptableValueRange<float>(0f, 5f)));

        // Muspell
        MuspellScale = config.Bind(
            "Trenta - Muspell", "Model Scale", 0.5f,
            new ConfigDescription("Model scale while transformed, tier 8.",
                new AcceptableValueRange<float>(0.1f, 2f)));
        // The stomp and spike damage entries are base values before the Unarmed skill bonus, per
        // their descriptions.
        MuspellStompDamage = config.Bind(
            "Trenta - Muspell", "Stomp Damage", 60f,
            new ConfigDescription("Base damage of the stomp attack, before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 300f)));
        MuspellStompRadius = config.Bind(
            "Trenta - Muspell", "Stomp Radius", 2.5f,
            new ConfigDescription("Hit-sweep radius for the stomp.",
                new AcceptableValueRange<float>(1f, 10f)));
        MuspellSpikeDamage = config.Bind(
            "Trenta - Muspell", "Spike Damage", 35f,
            new ConfigDescription("Base pierce damage of the root-spike projectile, before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 200f)));
        // Bounded to 1–60, so the projectile speed can never be set to zero.
        MuspellSpikeVelocity = config.Bind(
            "Trenta - Muspell", "Spike Velocity", 20f,
            new ConfigDescription("Travel speed of the root-spike projectile.",
                new AcceptableValueRange<float>(1f, 60f)));

        // Veg Diet
        FoodDurationMultiplier = config.Bind(
            "Trenta - Diet", "Vegan Food Duration Multiplier", 2f,
            new ConfigDescription("Multiplies digestion time for every vegan-safe food eaten.",
                new AcceptableValueRange<float>(1f, 5f)));
    }
}

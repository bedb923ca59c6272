/*
 * Holds every Aswid race setting as a static BepInEx ConfigEntry field and fills them all in Bind.
 * Bind registers each key under an "Aswid - ..." section of a ConfigFile, with its default, a
 * player-facing description and, for most numbers, an allowed range or list. Every field starts as
 * null and stays null until Bind assigns it, so Bind must run once before any code reads a .Value,
 * and that includes UsesFreeBatFlight. Bind passes the eye and claw entries to two private
 * helpers. It also hooks five devour settings so that changing any of them re-runs
 * AswidRace.ApplyAllFoodBalance. UsesFreeBatFlight combines the Bat Flight Rule entry with the
 * Free Bat Flight toggle.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Every Aswid number and key in one place.
/// </summary>
public static class AswidConfig
{
    /// <summary>
    /// Keyboard shortcuts for the race's actions. Each holds a main key plus any modifier keys set
    /// in the file, and its pressed state is read through .Value like the other entries; the =
    /// null! only silences the nullable warning, so reading one before Bind throws a
    /// NullReferenceException.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> BatFormKey = null!;
    public static ConfigEntry<KeyboardShortcut> MistFormKey = null!;
    public static ConfigEntry<KeyboardShortcut> EclipseKey = null!;
    public static ConfigEntry<KeyboardShortcut> TameKey = null!;
    public static ConfigEntry<KeyboardShortcut> ToggleDevourKey = null!;

    /// <summary>
    /// Passive combat and stamina tuning. BepInEx clamps each float entry into the range given at
    /// its Bind call, so readers can rely on those bounds: a Damage Bonus Per State of 15 typed
    /// into the file is read back as 10.
    /// </summary>
    public static ConfigEntry<float> DamageBonusPerState = null!;
    public static ConfigEntry<float> ArmorBonusPerState = null!;
    public static ConfigEntry<float> SpeedBonusPerState = null!;
    public static ConfigEntry<float> NightMultiplier = null!;
    public static ConfigEntry<float> BloodMagicSkillGainMultiplier = null!;
    /// <summary>
    /// The bonus is a flat amount from 0 to 100, while the three per-state entries above are small
    /// per-step values.
    /// </summary>
    public static ConfigEntry<float> SurtlingFormDamageBonus = null!;
    public static ConfigEntry<float> BaseStaminaBonus = null!;
    public static ConfigEntry<float> StaminaBonusPerState = null!;
    /// <summary>
    /// Bound with a lower bound of 0.1, so the stored multiplier can never be zero or negative.
    /// </summary>
    public static ConfigEntry<float> StaminaCostMultiplier = null!;

    /// <summary>
    /// Weakness entries: each bool "Enabled" switch pairs with the float amounts bound right after
    /// it in the same section.
    /// </summary>
    public static ConfigEntry<bool> SunlightEnabled = null!;
    public static ConfigEntry<float> SunHealthRegenPenalty = null!;
    public static ConfigEntry<float> SunStaminaRegenPenalty = null!;
    public static ConfigEntry<float> SunSpeedPenalty = null!;
    public static ConfigEntry<float> SunHealthLossPerSecond = null!;
    /// <summary>
    /// A fraction of max health from 0 to 1, not a health amount, unlike the per-second loss just
    /// above it.
    /// </summary>
    public static ConfigEntry<float> SunHealthFloor = null!;
    public static ConfigEntry<bool> FireWeaknessEnabled = null!;
    public static ConfigEntry<float> FireWeakness = null!;
    public static ConfigEntry<bool> FaderRemovesFireWeakness = null!;
    public static ConfigEntry<bool> PierceWeaknessEnabled = null!;
    public static ConfigEntry<float> PierceWeakness = null!;

    // Running Water
    public static ConfigEntry<bool> RunningWaterEnabled = null!;
    /// <summary>
    /// Running-water entries. SeaHealthFloor is also a 0 to 1 fraction of max health, and the two
    /// Camera Sway entries are the only ones here whose text tells players they are per-player.
    /// </summary>
    public static ConfigEntry<bool> WaterOceanOnly = null!;
    public static ConfigEntry<float> SwimStaminaMultiplier = null!;
    public static ConfigEntry<float> SeaHealthLossPerSecond = null!;
    public static ConfigEntry<float> SeaStaminaDrainPerSecond = null!;
    public static ConfigEntry<float> SeaHealthFloor = null!;
    public static ConfigEntry<bool> SeaCameraSway = null!;
    public static ConfigEntry<float> SeaCameraSwayStrength = null!;

    /// <summary>
    /// Bat-form flight. FreeBatFlight and BatFlightRule feed UsesFreeBatFlight; the speeds, hover
    /// time and stamina costs that follow describe the stamina-flight mode.
    /// </summary>
    public static ConfigEntry<bool> BatFormAggro = null!;
    public static ConfigEntry<bool> BatFormVulnerable = null!;
    public static ConfigEntry<float> BatFormFlightSpeed = null!;
    public static ConfigEntry<bool> FreeBatFlight = null!;
    /// <summary>
    /// Typed with the nested BatFlightRuleMode enum. BepInEx stores an enum entry in the file by
    /// member name, so renaming a member drops a player's saved choice back to the default.
    /// </summary>
    public static ConfigEntry<BatFlightRuleMode> BatFlightRule = null!;
    public static ConfigEntry<float> BatTurnSpeed = null!;
    public static ConfigEntry<float> BatGlideSpeed = null!;
    public static ConfigEntry<float> BatBoostSpeed = null!;
    public static ConfigEntry<float> BatSprintSpeed = null!;
    public static ConfigEntry<float> BatReverseSpeed = null!;
    public static ConfigEntry<float> BatLiftoffSpeed = null!;
    public static ConfigEntry<float> BatHoverSeconds = null!;
    public static ConfigEntry<float> BatPoweredStaminaPerSecond = null!;
    public static ConfigEntry<float> BatSprintStaminaPerSecond = null!;
    /// <summary>
    /// Typed with the nested EncumberedMode enum. BatEncumberedExtraCost is described as mattering
    /// only under Allowed.
    /// </summary>
    public static ConfigEntry<EncumberedMode> BatEncumbered = null!;
    public static ConfigEntry<float> BatEncumberedExtraCost = null!;
    /// <summary>
    /// Duration, per-state extension, cooldown and combat lock are all in seconds, and each range
    /// allows 0.
    /// </summary>
    public static ConfigEntry<float> BatMaxDuration = null!;
    public static ConfigEntry<float> BatDurationPerState = null!;
    public static ConfigEntry<float> BatCooldown = null!;
    public static ConfigEntry<float> BatCombatLock = null!;
    /// <summary>
    /// Vampiric aura tuning. Day and night radii are two separate entries rather than one radius
    /// times NightMultiplier. BatAuraUnlockState is the group's only int, a progression state from
    /// 0 to 8.
    /// </summary>
    public static ConfigEntry<float> AuraTickInterval = null!;
    public static ConfigEntry<float> AuraRadiusDay = null!;
    public static ConfigEntry<float> AuraRadiusNight = null!;
    public static ConfigEntry<float> AuraBaseDamage = null!;
    public static ConfigEntry<float> AuraBloodMagicScaling = null!;
    public static ConfigEntry<float> AuraExecuteThreshold = null!;
    public static ConfigEntry<bool> AuraInBatForm = null!;
    public static ConfigEntry<int> BatAuraUnlockState = null!;

    /// <summary>
    /// Superhuman-senses sweep: radius in metres, refresh in seconds, plus range and intensity for
    /// the light placed on each detected creature.
    /// </summary>
    public static ConfigEntry<float> SensesRadius = null!;
    public static ConfigEntry<float> SensesRefreshInterval = null!;
    public static ConfigEntry<float> SensesLightRange = null!;
    public static ConfigEntry<float> SensesLightIntensity = null!;

    /// <summary>
    /// All three Eclipse values are in seconds. Duration has a minimum of 5, while Cooldown and
    /// Cast Time may be 0.
    /// </summary>
    public static ConfigEntry<float> EclipseCooldown = null!;
    public static ConfigEntry<float> EclipseCastTime = null!;
    public static ConfigEntry<float> EclipseDuration = null!;

    /// <summary>
    /// Devour tuning. The five floats after DevourCooldown are the ones Bind hooks to
    /// AswidRace.ApplyAllFoodBalance; DevourCooldown itself is not hooked.
    /// </summary>
    public static ConfigEntry<float> DevourCooldown = null!;
    public static ConfigEntry<float> DevourHealthMultiplier = null!;
    public static ConfigEntry<float> DevourStaminaShare = null!;
    public static ConfigEntry<float> EarlyStaminaShare = null!;
    public static ConfigEntry<float> FoodCapBase = null!;
    public static ConfigEntry<float> FoodCapPerBiome = null!;

    // Domination (Enslave)
    public static ConfigEntry<float> EnslaveCooldown = null!;
    /// <summary>
    /// Bound with a minimum of 10 seconds, so a thrall's configured lifetime is never shorter than
    /// that.
    /// </summary>
    public static ConfigEntry<float> ThrallLifetime = null!;

    // Eyes
    public static ConfigEntry<string> EyeSourceModel = null!;
    /// <summary>
    /// Progression state, from 1 to 8, at which the eyes switch from the Early colour set to the
    /// final one.
    /// </summary>
    public static ConfigEntry<int> EyeFinalStage = null!;
    /// <summary>
    /// Early-stage tint channels and glow. They share the 0 to 8 and 0 to 3 ranges of the
    /// final-stage set below.
    /// </summary>
    public static ConfigEntry<float> EarlyEyeColorRed = null!;
    public static ConfigEntry<float> EarlyEyeColorGreen = null!;
    public static ConfigEntry<float> EarlyEyeColorBlue = null!;
    public static ConfigEntry<float> EarlyEyeGlowStrength = null!;
    /// <summary>
    /// Final-stage tint. Channel values above 1 are allowed up to 8, which makes these HDR colours.
    /// </summary>
    public static ConfigEntry<float> EyeColorRed = null!;
    public static ConfigEntry<float> EyeColorGreen = null!;
    public static ConfigEntry<float> EyeColorBlue = null!;
    public static ConfigEntry<float> EyeGlowStrength = null!;
    /// <summary>
    /// Placement of the borrowed eye sockets. Offsets are in metres within ±0.5, and rotations are
    /// in degrees within ±180.
    /// </summary>
    public static ConfigEntry<float> EyeSizeMultiplier = null!;
    public static ConfigEntry<float> EyeForwardOffset = null!;
    public static ConfigEntry<float> EyeHeightOffset = null!;
    public static ConfigEntry<float> EyeSeparationOffset = null!;
    public static ConfigEntry<float> EyeRotationX = null!;
    public static ConfigEntry<float> EyeRotationY = null!;
    public static ConfigEntry<float> EyeRotationZ = null!;
    /// <summary>
    /// Both bools are bound without a range, passing null as the acceptable values.
    /// </summary>
    public static ConfigEntry<bool> EyeSmoke = null!;
    public static ConfigEntry<bool> EyeFlatColorShader = null!;

    // Claws
    public static ConfigEntry<float> ClawTintRed = null!;
    /// <summary>
    /// Claw tint channels, each a 0 to 1 multiplier bound in BindClaws.
    /// </summary>
    public static ConfigEntry<float> ClawTintGreen = null!;
    public static ConfigEntry<float> ClawTintBlue = null!;

    /// <summary>
    /// The rule entry wins whenever it forces a mode, and the player's toggle decides only
    /// otherwise. For example, with AlwaysStaminaFlight the result is false even when Free Bat
    /// Flight is on; with PlayerChoice it is whatever FreeBatFlight.Value holds. The discard arm
    /// also catches any integer cast to the enum that names no member. Both entries must already be
    /// bound.
    /// </summary>
    public static bool UsesFreeBatFlight() => BatFlightRule.Value switch
    {
        BatFlightRuleMode.AlwaysStaminaFlight => false,
        BatFlightRuleMode.AlwaysFreeFlight => true,
        _ => FreeBatFlight.Value
    };

    /// <summary>
    /// Must run once, before any field here is read. Each config.Bind returns the entry for its
    /// section and key, creating it with the given default if the file lacks it. The section and
    /// key strings are what a saved value is matched by, so renaming either makes an existing
    /// setting fall back to its default.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Keybind defaults use a single key with no modifiers. Nothing here stops two actions from
        // being set to the same key.
        BatFormKey = config.Bind("Aswid - Keybinds", "Bat Form", new KeyboardShortcut(KeyCode.G),
            "Transform into (or revert from) a Bat, tier 2+ (night only) / tier 3+ (any time).");
        MistFormKey = config.Bind("Aswid - Keybinds", "Mist Form Toggle", new KeyboardShortcut(KeyCode.H),
            "Become (or revert from) mist, tier 7+.");
        EclipseKey = config.Bind("Aswid - Keybinds", "Cast Eclipse", new KeyboardShortcut(KeyCode.J),
            "Casts Eclipse, tier 6+. Fails silently at night.");
        TameKey = config.Bind("Aswid - Keybinds", "Tame", new KeyboardShortcut(KeyCode.U),
            "Tames the creature under your cursor, if your tier allows it.");
        // Only a plain description string is given here, as for the other shortcuts and bools, so
        // no acceptable-value rule is attached.
        ToggleDevourKey = config.Bind("Aswid - Keybinds", "Toggle Devour Ability", new KeyboardShortcut(KeyCode.I),
            "Turns the Vampiric Aura and the automatic Devour-on-kill behavior on or off together. Turn this off before talking to Haldor/Hildir - the aura does not recognize traders and will attack them.");

        // From here on, numeric entries pass a ConfigDescription carrying an AcceptableValueRange;
        // its first two arguments are the inclusive minimum and maximum.
        DamageBonusPerState = config.Bind("Aswid - Passive Combat", "Damage Bonus Per State", 2f,
            new ConfigDescription("Flat physical damage added to equipped weapons, per progression state.", new AcceptableValueRange<float>(0f, 10f)));
        ArmorBonusPerState = config.Bind("Aswid - Passive Combat", "Armor Bonus Per State", 1f,
            new ConfigDescription("Flat armor added, per progression state.", new AcceptableValueRange<float>(0f, 10f)));
        // The range tops out at 0.1, so a per-state value typed above 10% is clamped to 0.1.
        SpeedBonusPerState = config.Bind("Aswid - Passive Combat", "Speed Bonus Per State", 0.01f,
            new ConfigDescription("Move/jump speed multiplier added, per progression state (0.01 = 1%).", new AcceptableValueRange<float>(0f, 0.1f)));
        // The range starts at 1, so the stored night multiplier is never below one.
        NightMultiplier = config.Bind("Aswid - Passive Combat", "Night Multiplier", 2f,
            new ConfigDescription("Multiplies the speed, armor, damage, and lifesteal bonuses above while it is night.", new AcceptableValueRange<float>(1f, 5f)));
        BloodMagicSkillGainMultiplier = config.Bind("Aswid - Passive Combat", "Blood Magic Skill Gain Multiplier", 2f,
            new ConfigDescription("Multiplies how fast the Blood Magic skill levels up.", new AcceptableValueRange<float>(0.5f, 5f)));
        SurtlingFormDamageBonus = config.Bind("Aswid - Passive Combat", "Surtling Form Damage Bonus", 30f,
            new ConfigDescription("Flat damage added to every attack once the tier 8 Surtling form is unlocked.", new AcceptableValueRange<float>(0f, 100f)));
        // Stamina entries go into a section of their own, "Aswid - Stamina", separate from the
        // combat bonuses above.
        BaseStaminaBonus = config.Bind("Aswid - Stamina", "Base Stamina Bonus", 25f,
            new ConfigDescription("Max stamina added on top of the game's base 75 and your food, before any boss.", new AcceptableValueRange<float>(0f, 300f)));
        StaminaBonusPerState = config.Bind("Aswid - Stamina", "Stamina Bonus Per State", 10f,
            new ConfigDescription("Max stamina added per progression state (8 at Fader).", new AcceptableValueRange<float>(0f, 50f)));
        // Lower bound 0.1 and upper bound 2: a 0 in the file reads back as 0.1, so every cost
        // keeps at least a tenth of its size.
        StaminaCostMultiplier = config.Bind("Aswid - Stamina", "Stamina Cost Multiplier", 1f,
            new ConfigDescription("Multiplies every stamina cost: sprinting, swimming, attacks, blocking. 1 is the normal cost, 0.5 half. There is no infinite setting on purpose; set the bonuses above high instead.", new AcceptableValueRange<float>(0.1f, 2f)));

        // Weaknesses
        SunlightEnabled = config.Bind("Aswid - Weaknesses", "Sunlight", true,
            "Weakens you by day while you stand under open sky. A roof (the same test as the game's Sheltered status), a dungeon, the Swamp, the Mistlands, the night and your own Eclipse all shield you.");
        // The three sunlight penalties are fractions. Regen penalties run from 0 to 1, but the
        // speed penalty stops at 0.9.
        SunHealthRegenPenalty = config.Bind("Aswid - Weaknesses", "Sunlight Health Regen Penalty", 0.5f,
            new ConfigDescription("Health regeneration lost in sunlight. 0.5 = half.", new AcceptableValueRange<float>(0f, 1f)));
        SunStaminaRegenPenalty = config.Bind("Aswid - Weaknesses", "Sunlight Stamina Regen Penalty", 0.25f,
            new ConfigDescription("Stamina regeneration lost in sunlight. 0.25 = a quarter.", new AcceptableValueRange<float>(0f, 1f)));
        SunSpeedPenalty = config.Bind("Aswid - Weaknesses", "Sunlight Speed Penalty", 0.1f,
            new ConfigDescription("Movement speed lost in sunlight. 0.1 = 10% slower.", new AcceptableValueRange<float>(0f, 0.9f)));
        SunHealthLossPerSecond = config.Bind("Aswid - Weaknesses", "Sunlight Health Loss Per Second", 0.5f,
            new ConfigDescription("Health the sun burns away each second. 0 turns it off.", new AcceptableValueRange<float>(0f, 10f)));
        // Pairs with the loss per second just above: one sets the rate, the other the fraction of
        // max health at which the description says burning stops.
        SunHealthFloor = config.Bind("Aswid - Weaknesses", "Sunlight Health Floor", 0.3f,
            new ConfigDescription("The sun stops burning at this fraction of your max health, so it weakens you but never kills you. 0.3 = 30%.", new AcceptableValueRange<float>(0f, 1f)));

        FireWeaknessEnabled = config.Bind("Aswid - Weaknesses", "Fire Weakness", true,
            "Fire, burning included, hurts more.");
        // Extra-damage amounts for fire here and pierce below both range from 0 to 2, meaning up
        // to three times the damage by their descriptions' reading.
        FireWeakness = config.Bind("Aswid - Weaknesses", "Fire Weakness Amount", 0.25f,
            new ConfigDescription("Extra fire damage taken. 0.25 = 25% more. Resistance meads and armour still reduce it.", new AcceptableValueRange<float>(0f, 2f)));
        FaderRemovesFireWeakness = config.Bind("Aswid - Weaknesses", "Fader Removes Fire Weakness", true,
            "Defeating Fader, the boss that grants the Surtling form, ends the fire weakness.");
        PierceWeaknessEnabled = config.Bind("Aswid - Weaknesses", "Pierce Weakness", true,
            "Pierce damage (arrows, spears, stakes) hurts more. Mist Form's immunity still wins.");
        PierceWeakness = config.Bind("Aswid - Weaknesses", "Pierce Weakness Amount", 0.2f,
            new ConfigDescription("Extra pierce damage taken. 0.2 = 20% more.", new AcceptableValueRange<float>(0f, 2f)));

        // Running Water
        RunningWaterEnabled = config.Bind("Aswid - Running Water", "Running Water", true,
            "Swimming costs more stamina, and open water - the sea, rivers, lakes - hurts you while you swim in it or fly over it. Standing on, steering or sitting in a boat protects you. Wading, docks and bridges are safe.");
        // A plain bool with no range. Per its text it narrows only the burn, the drain and the
        // sway, not the swim cost.
        WaterOceanOnly = config.Bind("Aswid - Running Water", "Ocean Only", false,
            "Limits the burn, the drain and the camera sway to the Ocean biome, leaving rivers and lakes alone. The swim stamina cost applies everywhere either way.");
        // Range 1 to 10: swimming cost can be raised but never lowered below normal through this
        // entry.
        SwimStaminaMultiplier = config.Bind("Aswid - Running Water", "Swim Stamina Multiplier", 2f,
            new ConfigDescription("Multiplies the stamina swimming costs, anywhere. At 0 stamina the game's own drowning starts. Around 5 and up, swimming any distance is no longer possible.", new AcceptableValueRange<float>(1f, 10f)));
        SeaHealthLossPerSecond = config.Bind("Aswid - Running Water", "Open Water Health Loss Per Second", 1f,
            new ConfigDescription("Health open water burns away each second.", new AcceptableValueRange<float>(0f, 20f)));
        SeaStaminaDrainPerSecond = config.Bind("Aswid - Running Water", "Open Water Stamina Drain Per Second", 2f,
            new ConfigDescription("Stamina open water drains each second, on top of what swimming or flying costs.", new AcceptableValueRange<float>(0f, 30f)));
        SeaHealthFloor = config.Bind("Aswid - Running Water", "Open Water Health Floor", 0.1f,
            new ConfigDescription("The water's burn stops at this fraction of your max health. Drowning, once your stamina runs out, has no floor.", new AcceptableValueRange<float>(0f, 1f)));
        SeaCameraSway = config.Bind("Aswid - Running Water", "Camera Sway", true,
            "The camera rolls gently while you are out on the water, on a boat too, as if seasick. Local: each player chooses for themselves.");
        // Strength runs from 0 to 3, and the text calls 1 about four degrees of roll.
        SeaCameraSwayStrength = config.Bind("Aswid - Running Water", "Camera Sway Strength", 1f,
            new ConfigDescription("How far the camera rolls. 1 is about 4 degrees. Local.", new AcceptableValueRange<float>(0f, 3f)));

        BatFormAggro = config.Bind("Aswid - Bat Form", "Monsters Notice The Bat", true,
            new ConfigDescription("Lets monsters see, hear and wake up for a player in Bat Form. Vanilla refuses to notice anyone flying on the debug-fly flag, which is the flag the form uses - turn this off to go back to a bat nothing ever looks at."));
        BatFormVulnerable = config.Bind("Aswid - Bat Form", "The Bat Can Be Hurt", true,
            new ConfigDescription("Lets damage land on a player in Bat Form. Same cause as the setting above: vanilla drops every hit on a debug-flying character. Turn this off for a bat that is noticed and chased but cannot be killed."));
        BatFormFlightSpeed = config.Bind("Aswid - Bat Form", "Flight Speed", 1f,
            new ConfigDescription("How fast the bat flies, as a multiplier on the game's own flight speed (20 m/s, and 2.5x that while the run key is held). 1 is untouched, 2 is twice as fast, 0.5 is half. Local only - it changes how your own bat moves, not anyone else's.", new AcceptableValueRange<float>(0.25f, 3f)));

        // Player-side toggle, read only through UsesFreeBatFlight when the rule is PlayerChoice.
        FreeBatFlight = config.Bind("Aswid - Bat Form", "Free Bat Flight", false,
            "Off: Stamina Flight, the settings below. On: the old Free Flight, up to 50 m/s with no stamina cost and no weight limit; Jump rises, Left Ctrl sinks. Your own choice, unless the server's Bat Flight Rule forces one. Takes effect the next time you become a bat.");
        // Default PlayerChoice leaves the decision to FreeBatFlight; the other two members
        // override it in UsesFreeBatFlight.
        BatFlightRule = config.Bind("Aswid - Bat Form", "Bat Flight Rule", BatFlightRuleMode.PlayerChoice,
            "Server rule. PlayerChoice: each player's Free Bat Flight setting decides. AlwaysStaminaFlight / AlwaysFreeFlight: every bat flies that way. On a server only the host's or the server's value counts.");
        // Degrees per second, from 30 to 720.
        BatTurnSpeed = config.Bind("Aswid - Bat Form", "Turn Speed", 180f,
            new ConfigDescription("Degrees per second the bat turns towards where you aim.", new AcceptableValueRange<float>(30f, 720f)));
        // The speed entries that follow are all in metres per second, and each range starts at 0.
        BatGlideSpeed = config.Bind("Aswid - Bat Form", "Glide Speed", 6f,
            new ConfigDescription("Speed while gliding down with no key held, in m/s.", new AcceptableValueRange<float>(0f, 30f)));
        BatBoostSpeed = config.Bind("Aswid - Bat Form", "Boost Speed", 13f,
            new ConfigDescription("Speed while holding W, in m/s. Costs the powered stamina below.", new AcceptableValueRange<float>(0f, 60f)));
        BatSprintSpeed = config.Bind("Aswid - Bat Form", "Sprint Speed", 24f,
            new ConfigDescription("Speed while holding W and Shift, in m/s. Costs the sprint stamina on top. The old bat flew at 50.", new AcceptableValueRange<float>(0f, 80f)));
        BatReverseSpeed = config.Bind("Aswid - Bat Form", "Reverse Speed", 8f,
            new ConfigDescription("Speed while holding S, in m/s. Costs the powered stamina.", new AcceptableValueRange<float>(0f, 40f)));
        BatLiftoffSpeed = config.Bind("Aswid - Bat Form", "Liftoff Speed", 9f,
            new ConfigDescription("Climb speed out of water, in m/s. Always free, so a bat that touches the sea can still leave it.", new AcceptableValueRange<float>(0f, 30f)));
        BatHoverSeconds = config.Bind("Aswid - Bat Form", "Hover Seconds", 3f,
            new ConfigDescription("How long the bat holds its height after the last powered beat before it starts to glide down.", new AcceptableValueRange<float>(0f, 30f)));
        // Per-second costs. The sprint cost below is described as stacking on top of this one.
        BatPoweredStaminaPerSecond = config.Bind("Aswid - Bat Form", "Flight Stamina Per Second", 3f,
            new ConfigDescription("Stamina per second while holding W or S. Out of stamina, the bat can only glide. 0 makes flight free, like the drake's.", new AcceptableValueRange<float>(0f, 60f)));
        BatSprintStaminaPerSecond = config.Bind("Aswid - Bat Form", "Sprint Stamina Per Second", 12f,
            new ConfigDescription("Extra stamina per second while sprinting, on top of the flight cost.", new AcceptableValueRange<float>(0f, 60f)));
        // Enum entry with default Allowed; the extra cost bound next is described as applying only
        // in that mode.
        BatEncumbered = config.Bind("Aswid - Bat Form", "While Encumbered", EncumberedMode.Allowed,
            "Allowed: the bat flies while you carry too much, at the extra stamina cost below. Blocked: you cannot take bat form while encumbered, and a bat that becomes encumbered in the air can only glide down.");
        BatEncumberedExtraCost = config.Bind("Aswid - Bat Form", "Encumbered Extra Stamina Cost", 0.15f,
            new ConfigDescription("With 'Allowed' above: how much more flight and sprint cost while encumbered. 0.15 = 15% more.", new AcceptableValueRange<float>(0f, 1f)));
        // The range includes 0, which the player-facing text defines as no limit. Duration Per
        // State is described as doing nothing while this stays 0.
        BatMaxDuration = config.Bind("Aswid - Bat Form", "Max Duration", 0f,
            new ConfigDescription("Seconds the bat form lasts before you turn back on your own. 0 means no limit: stamina is the limit.", new AcceptableValueRange<float>(0f, 3600f)));
        BatDurationPerState = config.Bind("Aswid - Bat Form", "Duration Per State", 0f,
            new ConfigDescription("Seconds added to the max duration per progression state. Does nothing while the max duration is 0.", new AcceptableValueRange<float>(0f, 600f)));
        BatCooldown = config.Bind("Aswid - Bat Form", "Cooldown", 0f,
            new ConfigDescription("Seconds after leaving bat form before you can take it again. 0 means none.", new AcceptableValueRange<float>(0f, 3600f)));
        // In seconds, up to 30. By its text it gates only entering bat form, never leaving it.
        BatCombatLock = config.Bind("Aswid - Bat Form", "Combat Lock", 2.5f,
            new ConfigDescription("Seconds after you last lost health (a hit, or a tick of fire, poison or bleeding) before you can take bat form. Turning back from bat form is never blocked. 0 means none.", new AcceptableValueRange<float>(0f, 30f)));
        // The tick interval's lower bound of 0.05 keeps the stored interval from reaching zero.
        AuraTickInterval = config.Bind("Aswid - Vampiric Aura", "Tick Interval", 0.25f,
            new ConfigDescription("Seconds between aura damage/lifesteal ticks.", new AcceptableValueRange<float>(0.05f, 2f)));
        // Day and night radii both run from 1 to 20 metres and are independent, so night may be
        // set smaller than day.
        AuraRadiusDay = config.Bind("Aswid - Vampiric Aura", "Radius (Day)", 3f,
            new ConfigDescription("Meters from the player that the aura drains during the day.", new AcceptableValueRange<float>(1f, 20f)));
        AuraRadiusNight = config.Bind("Aswid - Vampiric Aura", "Radius (Night)", 6f,
            new ConfigDescription("Meters from the player that the aura drains at night.", new AcceptableValueRange<float>(1f, 20f)));
        AuraBaseDamage = config.Bind("Aswid - Vampiric Aura", "Base Damage", 1f,
            new ConfigDescription("Damage per tick before the Blood Magic skill bonus, at human form's 0.5x multiplier.", new AcceptableValueRange<float>(0f, 20f)));
        AuraBloodMagicScaling = config.Bind("Aswid - Vampiric Aura", "Blood Magic Damage Scaling", 5f,
            new ConfigDescription("Extra damage per tick at 100 Blood Magic skill (scales linearly from 0).", new AcceptableValueRange<float>(0f, 20f)));
        // A fraction of max health from 0 to 1. By its text, non-boss enemies at or below it are
        // executed rather than damaged.
        AuraExecuteThreshold = config.Bind("Aswid - Vampiric Aura", "Execute Threshold", 0.2f,
            new ConfigDescription("Non-boss enemies at or below this fraction of max health are executed by the aura instead of merely damaged.", new AcceptableValueRange<float>(0f, 1f)));
        AuraInBatForm = config.Bind("Aswid - Vampiric Aura", "Active In Bat Form", false,
            "Lets the aura drain while you are a bat from the start, as it did before. Off: the bat has no aura until the unlock state below.");
        // Int range 0 to 8, matching the progression-state scale used by EyeFinalStage. By its
        // text 0 means the bat never unlocks its aura through progression.
        BatAuraUnlockState = config.Bind("Aswid - Vampiric Aura", "Bat Form Unlock State", 7,
            new ConfigDescription("The progression state at which the bat gets its aura back (7 = The Queen). 0 means never, so only the setting above can turn it on.",
                new AcceptableValueRange<int>(0, 8)));

        // The senses entries have lower bounds above zero, so radius, interval, range and
        // intensity are always positive.
        SensesRadius = config.Bind("Aswid - Superhuman Senses", "Detection Radius", 100f,
            new ConfigDescription("Meters within which nearby creatures are marked, tier 5+.", new AcceptableValueRange<float>(10f, 300f)));
        SensesRefreshInterval = config.Bind("Aswid - Superhuman Senses", "Refresh Interval", 1f,
            new ConfigDescription("Seconds between detection sweeps.", new AcceptableValueRange<float>(0.2f, 5f)));
        SensesLightRange = config.Bind("Aswid - Superhuman Senses", "Marker Light Range", 10f,
            new ConfigDescription("Range of the light placed on a detected creature.", new AcceptableValueRange<float>(1f, 30f)));
        SensesLightIntensity = config.Bind("Aswid - Superhuman Senses", "Marker Light Intensity", 2f,
            new ConfigDescription("Intensity of the light placed on a detected creature.", new AcceptableValueRange<float>(0.1f, 10f)));

        // Eclipse cooldown defaults to 900 seconds and may be set anywhere from 0 to 3600.
        EclipseCooldown = config.Bind("Aswid - Eclipse", "Cooldown", 900f,
            new ConfigDescription("Seconds between casts.", new AcceptableValueRange<float>(0f, 3600f)));
        EclipseCastTime = config.Bind("Aswid - Eclipse", "Cast Time", 2f,
            new ConfigDescription("Seconds the player is rooted while casting.", new AcceptableValueRange<float>(0f, 10f)));
        EclipseDuration = config.Bind("Aswid - Eclipse", "Duration", 60f,
            new ConfigDescription("Seconds the forced night lasts.", new AcceptableValueRange<float>(5f, 600f)));

        // The range allows 0, and the text describes a one-second floor. That floor is not applied
        // by this binding; BepInEx stores whatever falls in 0 to 60.
        DevourCooldown = config.Bind("Aswid - Devour", "Consume Cooldown", 5f,
            new ConfigDescription("How long one body stays drunk-dry, in seconds. A single death is reported to the devour more than once - by two damage patches, by the aura's execute, by a thrall's kill - and this is the window that keeps those from feeding you twice off the same corpse. It is per body, not per player: killing a whole pack at once devours every one of them. One second is used as the floor, so no corpse feeds you twice even at 0.", new AcceptableValueRange<float>(0f, 60f)));
        DevourHealthMultiplier = config.Bind("Aswid - Devour", "Health Multiplier", 0.9f,
            new ConfigDescription("Scales the health every devoured creature feeds you. 1 is the old amount.", new AcceptableValueRange<float>(0f, 2f)));
        // The two stamina shares split a devoured creature's health between health and stamina by
        // their text. Equal values treat early and later creatures alike.
        DevourStaminaShare = config.Bind("Aswid - Devour", "Stamina Share", 0.1f,
            new ConfigDescription("Fraction of that health turned into stamina instead, for creatures past the Black Forest. 0.1 = 10%.", new AcceptableValueRange<float>(0f, 1f)));
        EarlyStaminaShare = config.Bind("Aswid - Devour", "Early Creature Stamina Share", 0.6f,
            new ConfigDescription("The same, for Meadows and Black Forest creatures. Above 0.5 they feed more stamina than health. Set it equal to the one above to treat every creature alike.", new AcceptableValueRange<float>(0f, 1f)));
        // By its text the cap is base plus per-biome value times the biome's number. With both
        // defaults at 15, the quoted 45, 75 and 90 are 15 + 15×2, 15 + 15×4 and 15 + 15×5.
        FoodCapBase = config.Bind("Aswid - Devour", "Food Health Cap Base", 15f,
            new ConfigDescription("Creatures with no hand-set meal feed half their health. That is capped at this plus the per-biome value times the biome's number (Meadows 1 ... Deep North 8). With the defaults: Black Forest 45, Mountains 75, Plains 90.", new AcceptableValueRange<float>(0f, 150f)));
        FoodCapPerBiome = config.Bind("Aswid - Devour", "Food Health Cap Per Biome", 15f,
            new ConfigDescription("See the base cap above.", new AcceptableValueRange<float>(0f, 50f)));
        // Must stay after the five Bind calls above. The array holds the fields' current values,
        // and before binding they are null, so += on them would throw.
        foreach (ConfigEntry<float> e in new[] { DevourHealthMultiplier, DevourStaminaShare, EarlyStaminaShare,
            FoodCapBase, FoodCapPerBiome })
        {
            // Lambda parameters are discards. Any change to one of the five entries after this
            // point re-runs AswidRace.ApplyAllFoodBalance, with no argument saying which entry
            // changed.
            e.SettingChanged += (_, _) => AswidRace.ApplyAllFoodBalance();
        }
        // Enslave cooldown is in seconds from 0 to 3600, and the thrall lifetime from 10 to 600.
        EnslaveCooldown = config.Bind("Aswid - Domination", "Enslave Cooldown", 900f,
            new ConfigDescription("Seconds between dominating a creature, tier 6+.", new AcceptableValueRange<float>(0f, 3600f)));
        ThrallLifetime = config.Bind("Aswid - Domination", "Thrall Lifetime", 60f,
            new ConfigDescription("Seconds a dominated thrall survives before it dies on its own.", new AcceptableValueRange<float>(10f, 600f)));

        // Eye and claw entries are bound last, through the private helpers below. All fields are
        // assigned only once both return.
        BindEyes(config);
        BindClaws(config);
    }

    /// <summary>
    /// Binds the three claw tint channels in section "Aswid - Claws". Each is a 0 to 1 multiplier
    /// with defaults 0.12, 0.11 and 0.13.
    /// </summary>
    private static void BindClaws(ConfigFile config)
    {
        // The extra ConfigurationManagerAttributes argument gives Order 30, 29 and 28, which a
        // configuration manager uses to list these settings red, green, blue from the top.
        ClawTintRed = config.Bind("Aswid - Claws", "Claw Tint Red", 0.12f,
            new ConfigDescription(
                "Multiplied into the claw model's own colours. All three near zero is what makes them read as almost black.",
                new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { Order = 30 }));
        ClawTintGreen = config.Bind("Aswid - Claws", "Claw Tint Green", 0.11f,
            new ConfigDescription(
                "As above, green channel.",
                new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { Order = 29 }));
        ClawTintBlue = config.Bind("Aswid - Claws", "Claw Tint Blue", 0.13f,
            new ConfigDescription(
                "As above, blue channel. A shade above the other two keeps the black cold rather than muddy.",
                new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { Order = 28 }));
    }

    /// <summary>
    /// Binds the seventeen eye entries in section "Aswid - Eyes". Each carries a descending Order
    /// value, from 100 down to 49, so a configuration manager lists them in the order they are
    /// bound here.
    /// </summary>
    private static void BindEyes(ConfigFile config)
    {
        // AcceptableValueList limits this string entry to the three listed names, with "Skeleton"
        // as the default.
        EyeSourceModel = config.Bind("Aswid - Eyes", "Eye Source Model", "Skeleton",
            new ConfigDescription(
                "Which creature's eye lights to wear. The plain skeleton's are smaller and dimmer than the poison one's; Hildir's are its own. Changing this rebuilds the pair.",
                new AcceptableValueList<string>("Skeleton", "Skeleton_Poison", "Skeleton_Hildir"),
                new ConfigurationManagerAttributes { Order = 100 }));
        // An int range of 1 to 8. The default 8 means the early colour set is used for every state
        // below 8.
        EyeFinalStage = config.Bind("Aswid - Eyes", "Eye Final Stage", 8,
            new ConfigDescription(
                "The progression state at which the eyes turn red. Below it they burn the spectral green set out just under here; 8 is Fader, the last one.",
                new AcceptableValueRange<int>(1, 8), new ConfigurationManagerAttributes { Order = 95 }));
        // Early default tint is (0.08, 1.4, 0.5) with glow 0.8, against the final set's (2, 0.05,
        // 0.02) with glow 1.
        EarlyEyeColorRed = config.Bind("Aswid - Eyes", "Early Eye Colour Red", 0.08f,
            new ConfigDescription(
                "Red channel of the pre-final tint. Near zero: what little there is only keeps the green from reading as pure cyan.",
                new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 94 }));
        EarlyEyeColorGreen = config.Bind("Aswid - Eyes", "Early Eye Colour Green", 1.4f,
            new ConfigDescription(
                "Green channel of the pre-final tint - the one doing the work.",
                new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 93 }));
        EarlyEyeColorBlue = config.Bind("Aswid - Eyes", "Early Eye Colour Blue", 0.5f,
            new ConfigDescription(
                "Blue channel of the pre-final tint. A third of the green is what makes it read as cold and spectral rather than as a leaf.",
                new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 92 }));
        EarlyEyeGlowStrength = config.Bind("Aswid - Eyes", "Early Eye Glow Strength", 0.8f,
            new ConfigDescription(
                "How bright the green burns. Deliberately below the red's, so arriving at the last stage is a visible change and not just a hue swap.",
                new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { Order = 91 }));
        // The red default of 2 is already past 1. Channels accept up to 8, so stronger HDR values
        // stay within range.
        EyeColorRed = config.Bind("Aswid - Eyes", "Eye Colour Red", 2f,
            new ConfigDescription(
                "Red channel of the final-stage tint. Past 1 is HDR, which is what the bloom pass needs to make it glow rather than merely be red.",
                new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 90 }));
        EyeColorGreen = config.Bind("Aswid - Eyes", "Eye Colour Green", 0.05f,
            new ConfigDescription(
                "Green channel of the final-stage tint. Near zero is what keeps a bright red from washing out to pink.",
                new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 89 }));
        EyeColorBlue = config.Bind("Aswid - Eyes", "Eye Colour Blue", 0.02f,
            new ConfigDescription(
                "Blue channel of the final-stage tint. Near zero, same reason as green.",
                new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 88 }));
        // Range 0 to 3, the same as the early glow strength above.
        EyeGlowStrength = config.Bind("Aswid - Eyes", "Eye Glow Strength", 1f,
            new ConfigDescription(
                "How bright the final-stage red burns - the single knob for it, since the hue is already pure. Expect a floor: below the bloom threshold the eyes stop glowing and become flat dots.",
                new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { Order = 87 }));
        // The lower bound of 0.01 keeps the scale from reaching zero, and 50 caps it.
        EyeSizeMultiplier = config.Bind("Aswid - Eyes", "Eye Size Multiplier", 1.1f,
            new ConfigDescription(
                "Scales both sockets. 1 is the size the source creature wears them at.",
                new AcceptableValueRange<float>(0.01f, 50f), new ConfigurationManagerAttributes { Order = 80 }));
        // All three offsets share the ±0.5 metre range. Defaults are 0.013 forward, 0.004 up and
        // 0.007 apart.
        EyeForwardOffset = config.Bind("Aswid - Eyes", "Eye Forward Offset", 0.013f,
            new ConfigDescription(
                "Moves both eyes out of (or into) the face, in metres. Positive is forward, out of the skull.",
                new AcceptableValueRange<float>(-0.5f, 0.5f), new ConfigurationManagerAttributes { Order = 70 }));
        EyeHeightOffset = config.Bind("Aswid - Eyes", "Eye Height Offset", 0.004f,
            new ConfigDescription(
                "Moves both eyes up or down the face, in metres. Positive is up.",
                new AcceptableValueRange<float>(-0.5f, 0.5f), new ConfigurationManagerAttributes { Order = 69 }));
        // Applied to each eye away from the face centre, so 0.007 widens the gap between the eyes
        // by 0.014 metres.
        EyeSeparationOffset = config.Bind("Aswid - Eyes", "Eye Separation Offset", 0.007f,
            new ConfigDescription(
                "Pushes the two eyes apart (or together), in metres. Each moves away from the centre of the face, so this is half the change in the gap.",
                new AcceptableValueRange<float>(-0.5f, 0.5f), new ConfigurationManagerAttributes { Order = 68 }));
        EyeRotationX = config.Bind("Aswid - Eyes", "Eye Rotation X", 0f,
            new ConfigDescription(
                "Turns both eyes on the spot. Only matters if the borrowed socket is flat enough to be seen edge-on.",
                new AcceptableValueRange<float>(-180f, 180f), new ConfigurationManagerAttributes { Order = 60 }));
        // The only rotation described as mirrored between the two eyes. X and Z turn both eyes the
        // same way.
        EyeRotationY = config.Bind("Aswid - Eyes", "Eye Rotation Y", 22.068f,
            new ConfigDescription(
                "As above, around the second axis - but MIRRORED: the left eye turns the opposite way, so the pair toes in or out together instead of both pointing off the same shoulder.",
                new AcceptableValueRange<float>(-180f, 180f), new ConfigurationManagerAttributes { Order = 59 }));
        // The default −180 sits at the edge of the allowed range, and +180 would be the same half
        // turn.
        EyeRotationZ = config.Bind("Aswid - Eyes", "Eye Rotation Z", -180f,
            new ConfigDescription(
                "As above, around the third axis. The default half turn is what rights the borrowed socket, which arrives upside down on a player's head bone.",
                new AcceptableValueRange<float>(-180f, 180f), new ConfigurationManagerAttributes { Order = 58 }));
        // A bool bound with null acceptable values, so only the description and Order are
        // attached.
        EyeSmoke = config.Bind("Aswid - Eyes", "Eye Smoke", false,
            new ConfigDescription(
                "Lights the smoke the creature carries inside its own sockets and leaves switched off. Tinted to match the eyes, so it turns with them at the last stage.",
                null, new ConfigurationManagerAttributes { Order = 50 }));
        // Like Eye Source Model, its text says changing it rebuilds the eye pair. This method
        // attaches no SettingChanged handler for either.
        EyeFlatColorShader = config.Bind("Aswid - Eyes", "Eye Flat Colour Shader", false,
            new ConfigDescription(
                "Escape hatch: if the borrowed material refuses the red tint, this repaints the sockets with a plain colour shader instead - guaranteed red, but the socket loses its own texture. Changing this rebuilds the pair.",
                null, new ConfigurationManagerAttributes { Order = 49 }));
    }

    /// <summary>
    /// Nested in this static class, so code elsewhere names it AswidConfig.BatFlightRuleMode. The
    /// member names are also the values written to the config file.
    /// </summary>
    public enum BatFlightRuleMode { PlayerChoice, AlwaysStaminaFlight, AlwaysFreeFlight }
    /// <summary>
    /// Used only by the While Encumbered entry. Allowed is the first member and the bound default.
    /// </summary>
    public enum EncumberedMode { Allowed, Blocked }
}

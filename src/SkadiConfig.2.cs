/*
 * Declares every Skadi tuning value and keybind as a static BepInEx config entry, and fills them
 * all in one Bind call against a ConfigFile. Each field stays null until Bind assigns it, so Bind
 * must run before anything reads a field's Value. Keybinds get their descriptions from KeyDesc,
 * which attaches a Configuration Manager order. Numeric entries instead carry an
 * AcceptableValueRange, which BepInEx uses to clamp values read from the file or set later.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// BepInEx config bindings for the Skadi race. Keybinds carry a descending Configuration Manager
/// order so they are listed in the order they are bound here.
/// </summary>
public static class SkadiConfig
{
    /// <summary>
    /// Keybind entries, all set in the keybind block of Bind. Several share a default button:
    /// Mouse2 for both Cold Spell and Breath, Mouse1 for both Spin and Flight Toggle. Their
    /// descriptions tie each one to a different form.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> PrimaryAttackKey = null!;
    public static ConfigEntry<KeyboardShortcut> ColdSpellKey = null!;
    public static ConfigEntry<KeyboardShortcut> BreathAttackKey = null!;
    public static ConfigEntry<KeyboardShortcut> SpinAttackKey = null!;
    public static ConfigEntry<KeyboardShortcut> FlightToggleKey = null!;
    public static ConfigEntry<KeyboardShortcut> DrakeFormKey = null!;
    public static ConfigEntry<KeyboardShortcut> ModerFormKey = null!;
    public static ConfigEntry<KeyboardShortcut> FaderFormKey = null!;

    /// <summary>
    /// Cold Spell, Frost Aura, skill-gain and passive frost tuning. ImprovedSpellShards is the only
    /// int entry in the class, so its range is integer-typed.
    /// </summary>
    public static ConfigEntry<float> SpellStaminaCost = null!;
    public static ConfigEntry<float> SpellCooldown = null!;
    public static ConfigEntry<float> ImprovedSpellCooldown = null!;
    public static ConfigEntry<float> SpellBaseDamage = null!;
    public static ConfigEntry<float> SpellDamagePerState = null!;
    public static ConfigEntry<int> ImprovedSpellShards = null!;
    public static ConfigEntry<float> ImprovedSpellDamageBudget = null!;
    public static ConfigEntry<float> AuraRadius = null!;
    public static ConfigEntry<float> AuraDamagePerTick = null!;
    public static ConfigEntry<float> AuraTickInterval = null!;
    public static ConfigEntry<float> MagicSkillGainPerCast = null!;
    public static ConfigEntry<float> AuraSkillGainPerTick = null!;
    public static ConfigEntry<float> BonusFrostDamagePerState = null!;

    /// <summary>
    /// Per-form model scale multipliers, each limited to 0.1 through 2.
    /// </summary>
    public static ConfigEntry<float> DrakeScale = null!;
    public static ConfigEntry<float> ModerScale = null!;
    public static ConfigEntry<float> FaderScale = null!;

    /// <summary>
    /// Dragon-form attack tuning shared across the three forms, plus per-form melee and Fader spin
    /// values.
    /// </summary>
    public static ConfigEntry<float> FormAttackCooldown = null!;
    public static ConfigEntry<float> StaminaPerProjectile = null!;
    public static ConfigEntry<float> MaxVolleyStamina = null!;
    public static ConfigEntry<float> MeleeRadius = null!;
    public static ConfigEntry<float> ModerMeleeDamage = null!;
    public static ConfigEntry<float> FaderMeleeDamage = null!;
    public static ConfigEntry<float> FaderSpinDamage = null!;
    public static ConfigEntry<float> FaderSpinRadius = null!;

    /// <summary>
    /// Directed-flight tuning: turn rate, one speed per input state, hover time and sprint drain.
    /// </summary>
    public static ConfigEntry<float> FlightTurnSpeed = null!;
    public static ConfigEntry<float> FlightGlideSpeed = null!;
    public static ConfigEntry<float> FlightBoostSpeed = null!;
    public static ConfigEntry<float> FlightSprintSpeed = null!;
    public static ConfigEntry<float> FlightReverseSpeed = null!;
    public static ConfigEntry<float> FlightLiftoffSpeed = null!;
    public static ConfigEntry<float> FlightHoverSeconds = null!;
    public static ConfigEntry<float> FlightSprintStaminaPerSecond = null!;

    public static void Bind(ConfigFile config)
    {
        // Order starts at the keybind count and is post-decremented, so the first key gets 8 and
        // the last gets 1. A key added without raising this start would get 0 and still sort last.
        var order = 8;

        // The section and key strings identify the entry in the config file. Renaming either binds
        // a fresh entry at its default and leaves the old saved value unused.
        PrimaryAttackKey = config.Bind("Skadi - Keybinds", "Dragon Primary Attack", new KeyboardShortcut(KeyCode.Mouse0),
            KeyDesc("Bite/claw attack in any dragon form.", order--));
        ColdSpellKey = config.Bind("Skadi - Keybinds", "Cold Spell Cast", new KeyboardShortcut(KeyCode.Mouse2),
            KeyDesc("Casts the Cold Spell in human form, tier 2+ (Eikthyr).", order--));
        BreathAttackKey = config.Bind("Skadi - Keybinds", "Dragon Breath Attack", new KeyboardShortcut(KeyCode.Mouse2),
            KeyDesc("Ranged breath/barrage attack in Moder and Skeleton Dragon form.", order--));
        SpinAttackKey = config.Bind("Skadi - Keybinds", "Fader Spin Attack", new KeyboardShortcut(KeyCode.Mouse1),
            KeyDesc("360-degree spin attack, Skeleton Dragon form only.", order--));
        FlightToggleKey = config.Bind("Skadi - Keybinds", "Flight Toggle", new KeyboardShortcut(KeyCode.Mouse1),
            KeyDesc("Takes off or lands while in Drake or Moder form.", order--));
        DrakeFormKey = config.Bind("Skadi - Keybinds", "Drake Form", new KeyboardShortcut(KeyCode.G),
            KeyDesc("Transform into (or revert from) the Drake, tier 3+.", order--));
        ModerFormKey = config.Bind("Skadi - Keybinds", "Moder Form", new KeyboardShortcut(KeyCode.H),
            KeyDesc("Transform into (or revert from) Moder, tier 5+.", order--));
        FaderFormKey = config.Bind("Skadi - Keybinds", "Fader Form", new KeyboardShortcut(KeyCode.J),
            KeyDesc("Transform into (or revert from) the Skeleton Dragon, tier 8.", order--));

        // Range is 0 to 10. By its description, at state 8 the default adds 2 x 8 = 16 frost per
        // hit.
        BonusFrostDamagePerState = config.Bind("Skadi - Passive Combat", "Bonus Frost Damage Per State", 2f,
            new ConfigDescription("Flat frost damage added to every hit the player lands, multiplied by the current progression state.",
                new AcceptableValueRange<float>(0f, 10f)));

        SpellStaminaCost = config.Bind("Skadi - Cold Spell", "Stamina Cost", 20f,
            new ConfigDescription("Stamina spent per cast.", new AcceptableValueRange<float>(0f, 100f)));
        // Before tier 6 this value applies, and after it ImprovedSpellCooldown applies. The 0.1
        // floor keeps the cooldown above zero.
        SpellCooldown = config.Bind("Skadi - Cold Spell", "Cooldown", 1.5f,
            new ConfigDescription("Seconds between casts before the improved (tier 6+) cast unlocks.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        // Its range reaches 15, wider than the normal cooldown's cap of 10.
        ImprovedSpellCooldown = config.Bind("Skadi - Cold Spell", "Improved Cooldown", 4f,
            new ConfigDescription("Seconds between casts once the improved cast unlocks (tier 6+) - a burst rather than rapid-fire.",
                new AcceptableValueRange<float>(0.1f, 15f)));
        SpellBaseDamage = config.Bind("Skadi - Cold Spell", "Base Damage", 15f,
            new ConfigDescription("Frost damage at progression state 0, before the per-state bonus.",
                new AcceptableValueRange<float>(0f, 200f)));
        // By the descriptions, the defaults give 15 + 8 x 4 = 47 damage at state 4 and 15 + 8 x 8
        // = 79 at state 8.
        SpellDamagePerState = config.Bind("Skadi - Cold Spell", "Damage Per Progression State", 8f,
            new ConfigDescription("Extra frost damage added per boss progression state (0-8).",
                new AcceptableValueRange<float>(0f, 50f)));
        // Shard count and budget work together. The defaults spread 1.6 normal casts over 10
        // shards, so each shard carries 0.16 of one normal cast's damage.
        ImprovedSpellShards = config.Bind("Skadi - Cold Spell", "Improved Shard Count", 10,
            new ConfigDescription("Number of shards the improved (tier 6+) cast splits into.",
                new AcceptableValueRange<int>(1, 30)));
        ImprovedSpellDamageBudget = config.Bind("Skadi - Cold Spell", "Improved Damage Budget", 1.6f,
            new ConfigDescription("Total damage of an improved cast, as a multiple of one normal cast, before it is " +
                "split across shards.", new AcceptableValueRange<float>(0.5f, 5f)));
        // With defaults, the aura deals 10 frost to each enemy within 3 m every 1 s. At the 0.1 s
        // tick floor that becomes 100 per second.
        AuraRadius = config.Bind("Skadi - Frost Aura", "Radius", 3f,
            new ConfigDescription("Meters from the player that the tier 7+ aura damages.",
                new AcceptableValueRange<float>(1f, 15f)));
        AuraDamagePerTick = config.Bind("Skadi - Frost Aura", "Damage Per Tick", 10f,
            new ConfigDescription("Frost damage dealt to every enemy in range, once per tick.",
                new AcceptableValueRange<float>(0f, 50f)));
        AuraTickInterval = config.Bind("Skadi - Frost Aura", "Tick Interval", 1f,
            new ConfigDescription("Seconds between aura damage ticks.",
                new AcceptableValueRange<float>(0.1f, 5f)));

        // The gain is split per projectile as described, so with the default 1 each shard of a
        // 10-shard cast carries 0.1.
        MagicSkillGainPerCast = config.Bind("Skadi - Elemental Magic Skill", "Gain Per Cast", 1f,
            new ConfigDescription("Elemental Magic experience for one cast that connects - the Cold Spell and all " +
                "three dragon breaths. Split across the projectiles a cast throws, so a ten-shard burst is worth " +
                "the same as one shard. Nothing is earned by a shot that hits no one. 0 turns spell experience off.",
                new AcceptableValueRange<float>(0f, 5f)));
        // Capped at 1, below the cap of 5 on per-cast gain.
        AuraSkillGainPerTick = config.Bind("Skadi - Elemental Magic Skill", "Aura Gain Per Tick", 0.1f,
            new ConfigDescription("Elemental Magic experience for one Frost Aura tick that burned at least one " +
                "enemy - once per tick, not once per enemy. Deliberately a fraction of a cast: the aura ticks " +
                "every second on its own. 0 turns aura experience off.",
                new AcceptableValueRange<float>(0f, 1f)));

        // The defaults shrink Moder (0.5) and the Skeleton Dragon (0.55) far more than the Drake
        // (0.9).
        DrakeScale = config.Bind("Skadi - Dragon Form Scale", "Drake Scale", 0.9f,
            new ConfigDescription("Model scale while transformed into the Drake (tier 3-4).",
                new AcceptableValueRange<float>(0.1f, 2f)));
        ModerScale = config.Bind("Skadi - Dragon Form Scale", "Moder Scale", 0.5f,
            new ConfigDescription("Model scale while transformed into Moder (tier 5-7).",
                new AcceptableValueRange<float>(0.1f, 2f)));
        FaderScale = config.Bind("Skadi - Dragon Form Scale", "Fader Scale", 0.55f,
            new ConfigDescription("Model scale while transformed into the Skeleton Dragon (tier 8).",
                new AcceptableValueRange<float>(0.1f, 2f)));

        // One cooldown covers every dragon form, with a floor of 0.5 s.
        FormAttackCooldown = config.Bind("Skadi - Dragon Form Attacks", "Attack Cooldown", 3f,
            new ConfigDescription("Seconds between attacks in any dragon form.",
                new AcceptableValueRange<float>(0.5f, 15f)));
        StaminaPerProjectile = config.Bind("Skadi - Dragon Form Attacks", "Stamina Per Projectile", 1.5f,
            new ConfigDescription("Stamina charged per shard/projectile in a ranged volley.",
                new AcceptableValueRange<float>(0f, 10f)));
        // With defaults, a 60-shard breath would cost 60 x 1.5 = 90 stamina, and this ceiling
        // holds it to 85. The range also allows 0.
        MaxVolleyStamina = config.Bind("Skadi - Dragon Form Attacks", "Max Volley Stamina", 85f,
            new ConfigDescription("Stamina ceiling for a single volley, so the widest breath (60 shards) stays castable.",
                new AcceptableValueRange<float>(0f, 300f)));
        MeleeRadius = config.Bind("Skadi - Dragon Form Attacks", "Melee Radius", 3f,
            new ConfigDescription("Hit-sweep radius for bite/claw attacks (Moder and Fader).",
                new AcceptableValueRange<float>(1f, 15f)));
        // Both melee damages and the spin damage share the 0 to 500 range.
        ModerMeleeDamage = config.Bind("Skadi - Dragon Form Attacks", "Moder Melee Damage", 90f,
            new ConfigDescription("Base damage of Moder's bite/claw attacks, before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 500f)));
        FaderMeleeDamage = config.Bind("Skadi - Dragon Form Attacks", "Fader Melee Damage", 120f,
            new ConfigDescription("Base damage of the Skeleton Dragon's bite/claw attacks, before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 500f)));
        FaderSpinDamage = config.Bind("Skadi - Dragon Form Attacks", "Fader Spin Damage", 100f,
            new ConfigDescription("Base damage of the Skeleton Dragon's 360-degree spin attack.",
                new AcceptableValueRange<float>(0f, 500f)));
        FaderSpinRadius = config.Bind("Skadi - Dragon Form Attacks", "Fader Spin Radius", 5f,
            new ConfigDescription("Hit-sweep radius for the Skeleton Dragon's spin attack.",
                new AcceptableValueRange<float>(1f, 15f)));

        // At the default 120, a half turn of 180 degrees takes 1.5 seconds.
        FlightTurnSpeed = config.Bind("Skadi - Directed Flight", "Turn Speed", 120f,
            new ConfigDescription("Degrees per second the dragon form turns to face its heading.",
                new AcceptableValueRange<float>(10f, 360f)));
        // The defaults rise from glide 5 through reverse 7, liftoff 9 and boost 12 to sprint 22.
        // Nothing here enforces that order, since each range is checked on its own.
        FlightGlideSpeed = config.Bind("Skadi - Directed Flight", "Glide Speed", 5f,
            new ConfigDescription("Speed while gliding unpowered (no W/S held).",
                new AcceptableValueRange<float>(0f, 30f)));
        FlightBoostSpeed = config.Bind("Skadi - Directed Flight", "Boost Speed", 12f,
            new ConfigDescription("Speed while holding W without sprinting.",
                new AcceptableValueRange<float>(0f, 50f)));
        FlightSprintSpeed = config.Bind("Skadi - Directed Flight", "Sprint Speed", 22f,
            new ConfigDescription("Speed while holding W and Shift, stamina permitting.",
                new AcceptableValueRange<float>(0f, 60f)));
        FlightReverseSpeed = config.Bind("Skadi - Directed Flight", "Reverse Speed", 7f,
            new ConfigDescription("Speed while beating backwards (S).",
                new AcceptableValueRange<float>(0f, 30f)));
        FlightLiftoffSpeed = config.Bind("Skadi - Directed Flight", "Liftoff Speed", 9f,
            new ConfigDescription("Climb speed while clawing out of water.",
                new AcceptableValueRange<float>(0f, 30f)));
        FlightHoverSeconds = config.Bind("Skadi - Directed Flight", "Hover Seconds", 5f,
            new ConfigDescription("How long level flight holds altitude after the last powered input before it starts to sink.",
                new AcceptableValueRange<float>(0f, 30f)));
        FlightSprintStaminaPerSecond = config.Bind("Skadi - Directed Flight", "Sprint Stamina Per Second", 15f,
            new ConfigDescription("Stamina drained per second while the sprint speed is actually granted.",
                new AcceptableValueRange<float>(0f, 60f)));
    }

    /// <summary>
    /// Builds a description with no acceptable-value list. It attaches a
    /// ConfigurationManagerAttributes whose Order sorts the key in the manager's listing.
    /// </summary>
    private static ConfigDescription KeyDesc(string description, int order)
    {
        return new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order });
    }
}

/*
 * Holds the Dvergar race's BepInEx config entries and creates them in Bind. The fields stay null
 * until Bind runs, so Bind has to come before any DvergarConfig property that reads an entry's
 * Value. Each entry is filed under a "Dvergar - …" section with a default value and a description.
 * Every float entry also carries an AcceptableValueRange that limits what the config file can set.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim;

// BepInEx config entries for the Dvergar race's tuning values and keybinds.
public static class DvergarConfigManagement
{
    /// <summary>
    /// Shortcuts for the two runic abilities; Bind gives them G and H as their defaults.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> RunicPingKey;
    public static ConfigEntry<KeyboardShortcut> RunicOverchargeKey;

    // Lightning added to every blow the player lands, per progression state.
    public static ConfigEntry<float> ElementalDamagePerState;

    // Floor on the Dvergar's max health, however many malus stack up, so the race is never a one-shot.
    public static ConfigEntry<float> MinMaxHealth;

    /// <summary>
    /// Fractions, so 0.15 means 15%, limited to 0 to 1; the WeaponAffinities table in DvergarConfig
    /// holds its own literals with the same defaults.
    /// </summary>
    public static ConfigEntry<float> WeaponAffinityDamagePercent;
    public static ConfigEntry<float> WeaponAffinityStaminaPercent;

    // Mining affinity.
    //
    // MiningDamageMultiplier multiplies the pickaxe's damage against rock.
    // MiningStaminaPercent is the fraction of stamina saved per pickaxe swing.
    // MiningExtraDropChance is the chance a mined vein yields one extra unit of ore.
    public static ConfigEntry<float> MiningDamageMultiplier;
    /// <summary>
    /// Both values are fractions from 0 to 1; an extra-drop chance of 0 turns off the bonus ore.
    /// </summary>
    public static ConfigEntry<float> MiningStaminaPercent;
    public static ConfigEntry<float> MiningExtraDropChance;

    /// <summary>
    /// Runic Ping tuning; going by the descriptions, the radius and light range are in metres and
    /// the duration and cooldown in seconds.
    /// </summary>
    public static ConfigEntry<float> RunicPingEitrCost;
    public static ConfigEntry<float> RunicPingRadius;
    public static ConfigEntry<float> RunicPingDuration;
    public static ConfigEntry<float> RunicPingCooldown;
    public static ConfigEntry<float> RunicPingLightRange;
    public static ConfigEntry<float> RunicPingLightIntensity;

    // Runic Overcharge: one held charge on the next blow, then a cooldown.
    public static ConfigEntry<float> RunicOverchargeEitrCost;
    /// <summary>
    /// The multiplier's lower bound of 1 keeps a discharged blow from being weaker than a normal
    /// one; the window is how many seconds a loaded charge waits.
    /// </summary>
    public static ConfigEntry<float> RunicOverchargeMultiplier;
    public static ConfigEntry<float> RunicOverchargeWindow;
    public static ConfigEntry<float> RunicOverchargeCooldown;

    // Binds every entry to the given config file.
    public static void Bind(ConfigFile config)
    {
        // The ability descriptions name the tier each one needs: 6 and up for Ping, 8 for
        // Overcharge.
        RunicPingKey = config.Bind("Dvergar - Keybinds", "Runic Ping", new KeyboardShortcut(KeyCode.G), new ConfigDescription("Lights up ore veins and hidden enemies nearby, tier 6+."));
        RunicOverchargeKey = config.Bind("Dvergar - Keybinds", "Runic Overcharge", new KeyboardShortcut(KeyCode.H), new ConfigDescription("Loads the next favoured-weapon blow with bonus damage, tier 8."));

        // The description says this value is multiplied by the progression state, so at state 4
        // the default of 2 adds 8 lightning.
        ElementalDamagePerState = config.Bind("Dvergar - Passive Combat", "Elemental Damage Per State", 2f, new ConfigDescription("Lightning added to every blow the player lands, multiplied by the current progression state.", new AcceptableValueRange<float>(0f, 10f)));
        // The range of 1 to 50 keeps this floor above zero, whatever value is written into the
        // config file.
        MinMaxHealth = config.Bind("Dvergar - Passive Combat", "Minimum Max Health", 5f, new ConfigDescription("A Dvergar's max health is never reduced below this, however the per-tier malus lines up.", new AcceptableValueRange<float>(1f, 50f)));
        WeaponAffinityDamagePercent = config.Bind("Dvergar - Passive Combat", "Weapon Affinity Damage Percent", 0.15f, new ConfigDescription("Extra physical damage with a favoured weapon (Hammer/Bow/Axe/Crossbow), as a fraction.", new AcceptableValueRange<float>(0f, 1f)));
        WeaponAffinityStaminaPercent = config.Bind("Dvergar - Passive Combat", "Weapon Affinity Stamina Percent", 0.2f, new ConfigDescription("Stamina refunded on attacks with a favoured weapon, as a fraction.", new AcceptableValueRange<float>(0f, 1f)));

        // The lower bound of 1 means this multiplier can never reduce pickaxe damage against rock.
        MiningDamageMultiplier = config.Bind("Dvergar - Mining", "Damage Multiplier", 1.2f, new ConfigDescription("Multiplies pickaxe damage against rock, tier 2+.", new AcceptableValueRange<float>(1f, 3f)));
        MiningStaminaPercent = config.Bind("Dvergar - Mining", "Stamina Discount Percent", 0.4f, new ConfigDescription("Stamina saved per pickaxe swing, as a fraction.", new AcceptableValueRange<float>(0f, 1f)));
        MiningExtraDropChance = config.Bind("Dvergar - Mining", "Extra Ore Drop Chance", 0.25f, new ConfigDescription("Chance a mined vein yields one extra unit of ore. 0 disables the yield half of the affinity.", new AcceptableValueRange<float>(0f, 1f)));

        RunicPingEitrCost = config.Bind("Dvergar - Runic Ping", "Eitr Cost", 25f, new ConfigDescription("Eitr spent per cast.", new AcceptableValueRange<float>(0f, 100f)));
        // Radius can range from 5 to 100 metres; the marker duration must be at least 1 second.
        RunicPingRadius = config.Bind("Dvergar - Runic Ping", "Radius", 40f, new ConfigDescription("Meters within which ore veins and hidden enemies are marked.", new AcceptableValueRange<float>(5f, 100f)));
        RunicPingDuration = config.Bind("Dvergar - Runic Ping", "Marker Duration", 10f, new ConfigDescription("Seconds a marker light stays lit.", new AcceptableValueRange<float>(1f, 60f)));
        RunicPingCooldown = config.Bind("Dvergar - Runic Ping", "Cooldown", 20f, new ConfigDescription("Seconds between casts.", new AcceptableValueRange<float>(0f, 300f)));
        RunicPingLightRange = config.Bind("Dvergar - Runic Ping", "Marker Light Range", 8f, new ConfigDescription("Range of each marker light.", new AcceptableValueRange<float>(1f, 30f)));
        RunicPingLightIntensity = config.Bind("Dvergar - Runic Ping", "Marker Light Intensity", 2f, new ConfigDescription("Intensity of each marker light.", new AcceptableValueRange<float>(0.1f, 10f)));

        // The Overcharge eitr cost may go up to 200, twice the highest value allowed for Runic
        // Ping.
        RunicOverchargeEitrCost = config.Bind("Dvergar - Runic Overcharge", "Eitr Cost", 60f, new ConfigDescription("Eitr spent to load a charge.", new AcceptableValueRange<float>(0f, 200f)));
        RunicOverchargeMultiplier = config.Bind("Dvergar - Runic Overcharge", "Damage Multiplier", 4f, new ConfigDescription("Multiplies physical damage on the blow that discharges the loaded weapon.", new AcceptableValueRange<float>(1f, 10f)));
        RunicOverchargeWindow = config.Bind("Dvergar - Runic Overcharge", "Charge Window", 15f, new ConfigDescription("Seconds a loaded charge is held before it lapses unused.", new AcceptableValueRange<float>(1f, 60f)));
        RunicOverchargeCooldown = config.Bind("Dvergar - Runic Overcharge", "Cooldown", 60f, new ConfigDescription("Seconds between casts.", new AcceptableValueRange<float>(0f, 300f)));
    }
}

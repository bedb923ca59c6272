/*
 * Declares the Dvergar's BepInEx config entries and binds them to the plugin's config file,
 * grouped into sections for keybinds, combat, mining, the two runic abilities and cheap building.
 * Each entry gets a default and, for numbers, an AcceptableValueRange that clamps stored values
 * into that range. Bind must run once before anything reads the entries, since the fields stay
 * null until then.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Configurable Dvergar values, bound from the plugin's config file.
/// </summary>
public static class DvergarConfigManagement
{
    /// <summary>
    /// Shortcut entries for the two abilities, defaulting to G and H.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> RunicPingKey;
    public static ConfigEntry<KeyboardShortcut> RunicOverchargeKey;

    /// <summary>
    /// Float entries are read through DvergarConfig's accessors; WeaponAffinityDamagePercent and
    /// WeaponAffinityStaminaPercent have no accessor there.
    /// </summary>
    public static ConfigEntry<float> ElementalDamagePerState;
    public static ConfigEntry<float> MinMaxHealth;
    public static ConfigEntry<float> WeaponAffinityDamagePercent;
    public static ConfigEntry<float> WeaponAffinityStaminaPercent;
    public static ConfigEntry<float> MiningDamageMultiplier;
    public static ConfigEntry<float> MiningStaminaPercent;
    public static ConfigEntry<float> MiningExtraDropChance;
    public static ConfigEntry<float> RunicPingEitrCost;
    public static ConfigEntry<float> RunicPingRadius;
    public static ConfigEntry<float> RunicPingDuration;
    public static ConfigEntry<float> RunicPingCooldown;
    public static ConfigEntry<float> RunicPingLightRange;
    public static ConfigEntry<float> RunicPingLightIntensity;
    public static ConfigEntry<float> RunicOverchargeEitrCost;
    public static ConfigEntry<float> RunicOverchargeMultiplier;
    public static ConfigEntry<float> RunicOverchargeWindow;
    public static ConfigEntry<float> RunicOverchargeCooldown;

    /// <summary>
    /// The three cheap-building entries are read directly by DvergarCheapBuilding each frame.
    /// </summary>
    public static ConfigEntry<bool> CheapBuildingEnabled;
    public static ConfigEntry<int> CheapStonePerBlackMarble;
    public static ConfigEntry<int> CheapFineWoodPerYggdrasil;

    /// <summary>
    /// ConfigFile.Bind returns the existing entry when the same section and key were already bound,
    /// and a value saved in the file replaces the default given here.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        RunicPingKey = config.Bind("Dvergar - Keybinds", "Runic Ping",
            new KeyboardShortcut(KeyCode.G),
            new ConfigDescription("Lights up ore veins and hidden enemies nearby, tier 6+."));
        RunicOverchargeKey = config.Bind("Dvergar - Keybinds", "Runic Overcharge",
            new KeyboardShortcut(KeyCode.H),
            new ConfigDescription("Loads the next favoured-weapon blow with bonus damage, tier 8."));

        // Clamped to 0–10; 0 turns the added lightning off.
        ElementalDamagePerState = config.Bind("Dvergar - Passive Combat", "Elemental Damage Per State",
            2f,
            new ConfigDescription("Lightning added to every blow the player lands, multiplied by the current progression state.",
                new AcceptableValueRange<float>(0f, 10f)));
        // Floor between 1 and 50, so max health never reaches 0 through this value.
        MinMaxHealth = config.Bind("Dvergar - Passive Combat", "Minimum Max Health",
            5f,
            new ConfigDescription("A Dvergar's max health is never reduced below this, however the per-tier malus lines up.",
                new AcceptableValueRange<float>(1f, 50f)));
        // Stored as a fraction, so the 0.15 default is 15 %, the same figure each WeaponAffinities
        // entry carries.
        WeaponAffinityDamagePercent = config.Bind("Dvergar - Passive Combat", "Weapon Affinity Damage Percent",
            0.15f,
            new ConfigDescription("Extra physical damage with a favoured weapon (Hammer/Bow/Axe/Crossbow), as a fraction.",
                new AcceptableValueRange<float>(0f, 1f)));
        WeaponAffinityStaminaPercent = config.Bind("Dvergar - Passive Combat", "Weapon Affinity Stamina Percent",
            0.20f,
            new ConfigDescription("Stamina refunded on attacks with a favoured weapon, as a fraction.",
                new AcceptableValueRange<float>(0f, 1f)));
        // The lower bound of 1 means the multiplier never reduces damage; 1 itself leaves it
        // unchanged.
        MiningDamageMultiplier = config.Bind("Dvergar - Mining", "Damage Multiplier",
            1.2f,
            new ConfigDescription("Multiplies pickaxe damage against rock, tier 2+.",
                new AcceptableValueRange<float>(1f, 3f)));
        MiningStaminaPercent = config.Bind("Dvergar - Mining", "Stamina Discount Percent",
            0.4f,
            new ConfigDescription("Stamina saved per pickaxe swing, as a fraction.",
                new AcceptableValueRange<float>(0f, 1f)));
        // A 0–1 probability; the 0.25 default is one extra ore in four mined veins on average.
        MiningExtraDropChance = config.Bind("Dvergar - Mining", "Extra Ore Drop Chance",
            0.25f,
            new ConfigDescription("Chance a mined vein yields one extra unit of ore. 0 disables the yield half of the affinity.",
                new AcceptableValueRange<float>(0f, 1f)));
        // Eitr cost is clamped to 0–100, so 0 makes the cast free.
        RunicPingEitrCost = config.Bind("Dvergar - Runic Ping", "Eitr Cost",
            25f,
            new ConfigDescription("Eitr spent per cast.",
                new AcceptableValueRange<float>(0f, 100f)));
        // Radius is clamped to 5–100 metres around the caster.
        RunicPingRadius = config.Bind("Dvergar - Runic Ping", "Radius",
            40f,
            new ConfigDescription("Meters within which ore veins and hidden enemies are marked.",
                new AcceptableValueRange<float>(5f, 100f)));
        RunicPingDuration = config.Bind("Dvergar - Runic Ping", "Marker Duration",
            10f,
            new ConfigDescription("Seconds a marker light stays lit.",
                new AcceptableValueRange<float>(1f, 60f)));
        // A cooldown of 0 is allowed, which lets the ability be cast again at once.
        RunicPingCooldown = config.Bind("Dvergar - Runic Ping", "Cooldown",
            20f,
            new ConfigDescription("Seconds between casts.",
                new AcceptableValueRange<float>(0f, 300f)));
        RunicPingLightRange = config.Bind("Dvergar - Runic Ping", "Marker Light Range",
            8f,
            new ConfigDescription("Range of each marker light.",
                new AcceptableValueRange<float>(1f, 30f)));
        // The floor of 0.1 keeps the marker lights from being set fully dark.
        RunicPingLightIntensity = config.Bind("Dvergar - Runic Ping", "Marker Light Intensity",
            2f,
            new ConfigDescription("Intensity of each marker light.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        // Clamped to 0–200, a wider ceiling than Runic Ping's 100.
        RunicOverchargeEitrCost = config.Bind("Dvergar - Runic Overcharge", "Eitr Cost",
            60f,
            new ConfigDescription("Eitr spent to load a charge.",
                new AcceptableValueRange<float>(0f, 200f)));
        // Clamped to 1–10; the 4 default makes the discharging blow's physical damage four times
        // larger.
        RunicOverchargeMultiplier = config.Bind("Dvergar - Runic Overcharge", "Damage Multiplier",
            4f,
            new ConfigDescription("Multiplies physical damage on the blow that discharges the loaded weapon.",
                new AcceptableValueRange<float>(1f, 10f)));
        // Clamped to 1–60 seconds, so a loaded charge always lasts at least one second.
        RunicOverchargeWindow = config.Bind("Dvergar - Runic Overcharge", "Charge Window",
            15f,
            new ConfigDescription("Seconds a loaded charge is held before it lapses unused.",
                new AcceptableValueRange<float>(1f, 60f)));
        // Like Runic Ping's, this cooldown may be 0.
        RunicOverchargeCooldown = config.Bind("Dvergar - Runic Overcharge", "Cooldown",
            60f,
            new ConfigDescription("Seconds between casts.",
                new AcceptableValueRange<float>(0f, 300f)));

        // A bool with no range. Turning it off restores original costs on the next frame, while
        // pieces already placed still refund at their recorded ratios.
        CheapBuildingEnabled = config.Bind("Dvergar - Cheap Building", "Enabled",
            true,
            new ConfigDescription("A Dvergar builds the black marble and Yggdrasil wood building pieces (walls, floors, beams, roofs, arches, stairs) with stone and fine wood instead. Stations and furniture keep their cost. A deconstructed piece gives back what was paid for it."));
        // Whole numbers from 1 to 10. The floor of 1 keeps every ratio stored on a placed piece
        // above 0, which is what the refund checks for. The defaults 3 and 2 turn a cost of 2
        // black marble and 1 Yggdrasil wood into 6 stone and 2 fine wood.
        CheapStonePerBlackMarble = config.Bind("Dvergar - Cheap Building", "Stone per Black Marble",
            3,
            new ConfigDescription("Stone a Dvergar pays for each black marble in a piece's cost.",
                new AcceptableValueRange<int>(1, 10)));
        // Same 1–10 range as the stone ratio; both must be positive for a stored ratio pair to be
        // used on refund.
        CheapFineWoodPerYggdrasil = config.Bind("Dvergar - Cheap Building", "Fine Wood per Yggdrasil Wood",
            2,
            new ConfigDescription("Fine wood a Dvergar pays for each Yggdrasil wood in a piece's cost.",
                new AcceptableValueRange<int>(1, 10)));
    }
}

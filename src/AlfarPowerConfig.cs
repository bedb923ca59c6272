/*
 * Holds every tunable value of the Alfar powers as static fields and registers them with a BepInEx
 * configuration file. The const state numbers are fixed when the code is compiled. Each
 * ConfigEntry field stays null until Bind is called with the plugin's ConfigFile. Bind then fills
 * every field with the value already saved under the same section and key, or else with the
 * default given here, clamped into any range attached. Other code reads an entry's Value when it
 * acts, so these shared entries, not copied numbers, carry the settings.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Every knob the Alfar powers have. The values are the shipped defaults.
    /// </summary>
    public static class AlfarPowerConfig
    {
        // --- progression states ---------------------------------------
        public const int SkridState = 2;
        /// <summary>
        /// Shares the value 2 with SkridState, so a comparison against these numbers cannot tell
        /// the two powers apart. Because they are const, each number is copied into the code that
        /// uses it at compile time, and a change reaches only code that is rebuilt.
        /// </summary>
        public const int GrafvaettirState = 2;
        public const int UtsogState = 3;
        public const int KallState = 4;
        public const int LjosstormState = 5;
        public const int GeisliState = 6;
        public const int KyrrState = 7;
        public const int SameiningState = 8;

        // --- keys ------------------------------------------------------
        public static ConfigEntry<KeyboardShortcut> SkridKey;
        /// <summary>
        /// Like every entry field here, these stay null until Bind has run, so reading Value on one
        /// earlier throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> GrafvaettirKey;
        public static ConfigEntry<KeyboardShortcut> KallKey;
        public static ConfigEntry<KeyboardShortcut> LjosstormKey;
        public static ConfigEntry<KeyboardShortcut> GeisliKey;
        public static ConfigEntry<KeyboardShortcut> KyrrKey;
        public static ConfigEntry<KeyboardShortcut> SameiningKey;
        /// <summary>
        /// Bind gives these two toggle keys KeyboardShortcut.Empty as their default, so they carry
        /// no key until a player assigns one in the file.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleShieldKey;
        public static ConfigEntry<KeyboardShortcut> ToggleUtsogKey;

        /// <summary>
        /// Names the section shared by the two passive switches. A saved value is found by its
        /// section and key together, so renaming either one makes Bind treat the entry as new and
        /// return its default instead of the player's choice.
        /// </summary>
        public const string PassivesSection = "Alfar - Passives";

        // --- passives ---------------------------------------------------
        public static ConfigEntry<bool> ShieldEnabled;
        /// <summary>
        /// The two switches are bools, so they carry only a description and no
        /// AcceptableValueRange; there is nothing to clamp.
        /// </summary>
        public static ConfigEntry<bool> UtsogEnabled;

        // --- Skrid -----------------------------------------------------
        public static ConfigEntry<float> SkridDistance;
        /// <summary>
        /// With the defaults, each blink moves 8 metres for 10 eitr and then waits 3 seconds, so
        /// ten blinks in a row cost 100 eitr.
        /// </summary>
        public static ConfigEntry<float> SkridCost;
        public static ConfigEntry<float> SkridCooldown;

        // --- Utsog -----------------------------------------------------
        public static ConfigEntry<float> UtsogPercent;

        // --- Kall ------------------------------------------------------
        public static ConfigEntry<float> KallRadius;
        /// <summary>
        /// With the defaults, an item at the edge of the 15 metre radius, pulled at 12 metres per
        /// second, needs about 1.25 seconds to arrive.
        /// </summary>
        public static ConfigEntry<float> KallSpeed;
        public static ConfigEntry<float> KallCost;
        public static ConfigEntry<float> KallCooldown;

        // --- Ljosstorm -------------------------------------------------
        public static ConfigEntry<float> StormRange;
        public static ConfigEntry<float> StormRadius;
        public static ConfigEntry<float> StormSeconds;
        /// <summary>
        /// One enemy that stays inside for the full default 6 seconds at 20 damage per second takes
        /// 120 damage, for a cost of 40 eitr and a 20 second wait.
        /// </summary>
        public static ConfigEntry<float> StormDps;
        public static ConfigEntry<float> StormCost;
        public static ConfigEntry<float> StormCooldown;

        // --- Geisli ----------------------------------------------------
        public static ConfigEntry<float> BeamRange;
        public static ConfigEntry<float> BeamDps;
        /// <summary>
        /// Held for the default limit of 8 seconds, the beam burns 8 × 8 = 64 eitr and deals up to
        /// 35 × 8 = 280 damage to its target.
        /// </summary>
        public static ConfigEntry<float> BeamCostPerSecond;
        public static ConfigEntry<float> BeamMaxSeconds;
        public static ConfigEntry<float> BeamCooldown;

        // --- Kyrr ------------------------------------------------------
        public static ConfigEntry<float> StasisRange;
        public static ConfigEntry<float> StasisSeconds;
        /// <summary>
        /// Kept separate from StasisSeconds, so bosses default to 1.5 seconds against 4 for
        /// ordinary enemies. Both share the range 0.5 to 30, so nothing here keeps the boss time at
        /// or below the ordinary one.
        /// </summary>
        public static ConfigEntry<float> StasisBossSeconds;
        public static ConfigEntry<float> StasisCost;
        public static ConfigEntry<float> StasisCooldown;

        // --- Sameining -------------------------------------------------
        public static ConfigEntry<float> ArchonThreshold;     // fraction of max eitr
        /// <summary>
        /// An upper limit on the form's length in seconds, default 180 and range 5 to 900.
        /// </summary>
        public static ConfigEntry<float> ArchonSeconds;
        public static ConfigEntry<float> ArchonScale;
        public static ConfigEntry<float> ArchonSpeedBonus;
        /// <summary>
        /// Per its description, a worked case: entering the form with 160 eitr at the default of 3
        /// gives 480 points of protection.
        /// </summary>
        public static ConfigEntry<float> ArchonPoolPerEitr;
        public static ConfigEntry<float> ArchonPulseRadius;
        public static ConfigEntry<float> ArchonPulseDamage;
        /// <summary>
        /// At the default of one pulse per second, a full 180 second form pulses up to 180 times
        /// for 60 damage each. The lowest allowed interval of 0.2 means five pulses per second.
        /// </summary>
        public static ConfigEntry<float> ArchonPulseInterval;
        public static ConfigEntry<float> ArchonFreePowerCooldown;
        /// <summary>
        /// The only entry of a Unity type. It has no range, so every colour component a player
        /// saves is accepted as it stands.
        /// </summary>
        public static ConfigEntry<Color> ArchonColor;

        // --- Grafvaettir -----------------------------------------------
        public static ConfigEntry<float> GrafRange;
        public static ConfigEntry<float> GrafRadius;
        public static ConfigEntry<float> GrafSeconds;
        /// <summary>
        /// The three int entries use AcceptableValueRange&lt;int&gt;, so drones are clamped to 1
        /// through 30 and the stone and flint costs to 0 through 200.
        /// </summary>
        public static ConfigEntry<int> GrafCount;
        public static ConfigEntry<float> GrafEitr;
        public static ConfigEntry<int> GrafStone;
        public static ConfigEntry<int> GrafFlint;
        /// <summary>
        /// Each range is checked on its own entry, so nothing here keeps this cooldown above
        /// GrafSeconds. With the defaults, 300 against 120, there is a 180 second gap between one
        /// set of drones vanishing and the next throw.
        /// </summary>
        public static ConfigEntry<float> GrafCooldown;

        // --- free hover ------------------------------------------------
        public static ConfigEntry<float> LevitationRise;        // m/s, vertical
        /// <summary>
        /// At the defaults of 2 metres per second and 2 eitr per second, climbing 10 metres takes 5
        /// seconds and 10 eitr.
        /// </summary>
        public static ConfigEntry<float> LevitationCostPerSecond;

        /// <summary>
        /// Must be called before any field above is read, normally once at plugin start. Binding a
        /// section and key that this ConfigFile already holds returns the existing entry, so a
        /// second call rebinds the fields to the same entries.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // The shortcut passed here is only the default; a shortcut already saved under the
            // same section and key wins. These key bindings carry no description.
            SkridKey = config.Bind("Alfar - Keybinds", "Skrid (Blink)",
                new KeyboardShortcut(KeyCode.G));
            GrafvaettirKey = config.Bind("Alfar - Keybinds", "Grafvaettir (Mining Drones)",
                new KeyboardShortcut(KeyCode.H));
            KallKey = config.Bind("Alfar - Keybinds", "Kall (Telekinesis)",
                new KeyboardShortcut(KeyCode.J));
            LjosstormKey = config.Bind("Alfar - Keybinds", "Ljosstorm (Psionic Storm)",
                new KeyboardShortcut(KeyCode.K));
            GeisliKey = config.Bind("Alfar - Keybinds", "Geisli (Beam, hold)",
                new KeyboardShortcut(KeyCode.O));
            KyrrKey = config.Bind("Alfar - Keybinds", "Kyrr (Stasis)",
                new KeyboardShortcut(KeyCode.U));
            SameiningKey = config.Bind("Alfar - Keybinds", "Sameining (Archon)",
                new KeyboardShortcut(KeyCode.I));

            // The plain string overload here and for the two switches below supplies a description
            // without any range.
            ToggleShieldKey = config.Bind("Alfar - Keybinds", "Toggle Eitr Shield",
                KeyboardShortcut.Empty,
                "Turns the eitr shield on and off. No key by default: the radial " +
                "menu has the switch too.");
            ToggleUtsogKey = config.Bind("Alfar - Keybinds", "Toggle Utsog",
                KeyboardShortcut.Empty,
                "Turns Utsog on and off (The Elder and later). No key by default: the " +
                "radial menu has the switch too.");

            // Both switches default to on; a player turning one off in the file keeps it off,
            // because the saved value beats the default.
            ShieldEnabled = config.Bind(PassivesSection, "Eitr Shield", true,
                "Blows land on your eitr before your health. Off: you take damage as anyone " +
                "else and keep your eitr for the powers. The archon form still lives on its " +
                "pool.");
            UtsogEnabled = config.Bind(PassivesSection, "Utsog", true,
                "Part of the damage you deal comes back as eitr (Alfar - Utsog sets " +
                "how much). Off: your hits return nothing.");

            // Each number is bound with a ConfigDescription holding an AcceptableValueRange. A
            // saved value outside it is clamped, so a Distance written as 50 is read back as 30.
            SkridDistance = config.Bind("Alfar - Skrid", "Distance", 8f,
                new ConfigDescription("Blink length in metres.",
                    new AcceptableValueRange<float>(1f, 30f)));
            SkridCost = config.Bind("Alfar - Skrid", "Eitr Cost", 10f,
                new ConfigDescription("Eitr spent per blink.",
                    new AcceptableValueRange<float>(0f, 200f)));
            SkridCooldown = config.Bind("Alfar - Skrid", "Cooldown", 3f,
                new ConfigDescription("Seconds between blinks.",
                    new AcceptableValueRange<float>(0f, 120f)));

            UtsogPercent = config.Bind("Alfar - Utsog", "Return Percent", 15f,
                new ConfigDescription("Percent of the damage you deal that comes back as eitr.",
                    new AcceptableValueRange<float>(0f, 100f)));

            KallRadius = config.Bind("Alfar - Kall", "Radius", 15f,
                new ConfigDescription("Metres around you whose dropped items are pulled in.",
                    new AcceptableValueRange<float>(1f, 60f)));
            KallSpeed = config.Bind("Alfar - Kall", "Pull Speed", 12f,
                new ConfigDescription("Speed items fly toward you, in metres per second.",
                    new AcceptableValueRange<float>(1f, 40f)));
            KallCost = config.Bind("Alfar - Kall", "Eitr Cost", 5f,
                new ConfigDescription("Eitr spent per pull.",
                    new AcceptableValueRange<float>(0f, 200f)));
            KallCooldown = config.Bind("Alfar - Kall", "Cooldown", 2f,
                new ConfigDescription("Seconds between pulls.",
                    new AcceptableValueRange<float>(0f, 120f)));

            // Range, Radius and Duration share one literal section string with the three entries
            // below. A typo in that string would split the power's settings across two sections.
            StormRange = config.Bind("Alfar - Ljosstorm", "Range", 30f,
                new ConfigDescription("How far you can place the storm.",
                    new AcceptableValueRange<float>(5f, 80f)));
            StormRadius = config.Bind("Alfar - Ljosstorm", "Radius", 6f,
                new ConfigDescription("Radius of the storm in metres.",
                    new AcceptableValueRange<float>(1f, 30f)));
            StormSeconds = config.Bind("Alfar - Ljosstorm", "Duration", 6f,
                new ConfigDescription("Seconds the storm lasts.",
                    new AcceptableValueRange<float>(1f, 60f)));
            StormDps = config.Bind("Alfar - Ljosstorm", "Damage Per Second", 20f,
                new ConfigDescription("Lightning damage per second to each enemy inside.",
                    new AcceptableValueRange<float>(1f, 500f)));
            StormCost = config.Bind("Alfar - Ljosstorm", "Eitr Cost", 40f,
                new ConfigDescription("Eitr spent per cast.",
                    new AcceptableValueRange<float>(0f, 400f)));
            StormCooldown = config.Bind("Alfar - Ljosstorm", "Cooldown", 20f,
                new ConfigDescription("Seconds between casts.",
                    new AcceptableValueRange<float>(0f, 300f)));

            BeamRange = config.Bind("Alfar - Geisli", "Range", 30f,
                new ConfigDescription("Beam length in metres.",
                    new AcceptableValueRange<float>(5f, 80f)));
            BeamDps = config.Bind("Alfar - Geisli", "Damage Per Second", 35f,
                new ConfigDescription("Lightning damage per second to the target.",
                    new AcceptableValueRange<float>(1f, 500f)));
            BeamCostPerSecond = config.Bind("Alfar - Geisli", "Eitr Per Second", 8f,
                new ConfigDescription("Eitr burned each second the beam is held.",
                    new AcceptableValueRange<float>(0f, 100f)));
            BeamMaxSeconds = config.Bind("Alfar - Geisli", "Max Continuous Seconds", 8f,
                new ConfigDescription("The beam cuts off after this long.",
                    new AcceptableValueRange<float>(1f, 60f)));
            BeamCooldown = config.Bind("Alfar - Geisli", "Cooldown After Release", 2f,
                new ConfigDescription("Seconds before the beam can start again.",
                    new AcceptableValueRange<float>(0f, 60f)));

            StasisRange = config.Bind("Alfar - Kyrr", "Range", 25f,
                new ConfigDescription("How far the stasis reaches.",
                    new AcceptableValueRange<float>(5f, 80f)));
            StasisSeconds = config.Bind("Alfar - Kyrr", "Seconds", 4f,
                new ConfigDescription("How long an ordinary enemy is held.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            StasisBossSeconds = config.Bind("Alfar - Kyrr", "Boss Seconds", 1.5f,
                new ConfigDescription("How long a boss is held.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            StasisCost = config.Bind("Alfar - Kyrr", "Eitr Cost", 50f,
                new ConfigDescription("Eitr spent per cast.",
                    new AcceptableValueRange<float>(0f, 400f)));
            StasisCooldown = config.Bind("Alfar - Kyrr", "Cooldown", 45f,
                new ConfigDescription("Seconds between casts.",
                    new AcceptableValueRange<float>(0f, 600f)));

            // The fraction runs from 0 to 1. With 200 maximum eitr, the default 0.75 demands 150
            // before the form can begin, and a value of 0 sets no minimum at all.
            ArchonThreshold = config.Bind("Alfar - Sameining", "Activation Threshold", 0.75f,
                new ConfigDescription(
                    "Fraction of the maximum eitr needed to begin. All of it is spent.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ArchonSeconds = config.Bind("Alfar - Sameining", "Duration", 180f,
                new ConfigDescription("Seconds the form lasts at most.",
                    new AcceptableValueRange<float>(5f, 900f)));
            ArchonScale = config.Bind("Alfar - Sameining", "Scale", 1.5f,
                new ConfigDescription("Body size multiplier in the form.",
                    new AcceptableValueRange<float>(1f, 3f)));
            // Stored as a fraction, not a percent: the default 0.2 adds 20% and the top of the
            // range, 1, doubles the speed.
            ArchonSpeedBonus = config.Bind("Alfar - Sameining", "Speed Bonus", 0.2f,
                new ConfigDescription("Movement speed bonus in the form (0.2 = +20%).",
                    new AcceptableValueRange<float>(0f, 1f)));
            ArchonPoolPerEitr = config.Bind("Alfar - Sameining", "Pool Per Eitr", 3f,
                new ConfigDescription("Points of protection per point of eitr spent to enter.",
                    new AcceptableValueRange<float>(0.1f, 20f)));
            ArchonPulseRadius = config.Bind("Alfar - Sameining", "Pulse Radius", 4f,
                new ConfigDescription("Radius of the psionic pulse around you.",
                    new AcceptableValueRange<float>(1f, 20f)));
            ArchonPulseDamage = config.Bind("Alfar - Sameining", "Pulse Damage", 60f,
                new ConfigDescription("Lightning damage of each pulse.",
                    new AcceptableValueRange<float>(1f, 1000f)));
            ArchonPulseInterval = config.Bind("Alfar - Sameining", "Pulse Interval", 1f,
                new ConfigDescription("Seconds between pulses.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            // A cooldown of 0 here lets the storm and beam repeat with no wait and no eitr while
            // the form lasts.
            ArchonFreePowerCooldown = config.Bind("Alfar - Sameining", "Free Power Cooldown", 5f,
                new ConfigDescription(
                    "In the form, Ljosstorm and Geisli cost no eitr but wait this long.",
                    new AcceptableValueRange<float>(0f, 60f)));
            // The four components are red, green, blue and alpha, each from 0 to 1, giving a fully
            // opaque pale blue by default.
            ArchonColor = config.Bind("Alfar - Sameining", "Glow Color",
                new Color(0.55f, 0.85f, 1f, 1f),
                "Skin and light colour while in the form.");

            GrafRange = config.Bind("Alfar - Grafvaettir", "Throw Range", 25f,
                new ConfigDescription("How far the drones can be thrown.",
                    new AcceptableValueRange<float>(5f, 80f)));
            GrafRadius = config.Bind("Alfar - Grafvaettir", "Dig Radius", 12f,
                new ConfigDescription("Radius around the landing point where they dig.",
                    new AcceptableValueRange<float>(2f, 60f)));
            GrafSeconds = config.Bind("Alfar - Grafvaettir", "Duration", 120f,
                new ConfigDescription("Seconds the drones dig before vanishing.",
                    new AcceptableValueRange<float>(5f, 900f)));
            // The only count among the settings, so it is an int bound with an int range, unlike
            // the float entries around it.
            GrafCount = config.Bind("Alfar - Grafvaettir", "Drones Per Throw", 5,
                new ConfigDescription("How many mining drones one throw makes.",
                    new AcceptableValueRange<int>(1, 30)));
            GrafEitr = config.Bind("Alfar - Grafvaettir", "Eitr Cost", 25f,
                new ConfigDescription("Eitr spent per throw.",
                    new AcceptableValueRange<float>(0f, 400f)));
            GrafStone = config.Bind("Alfar - Grafvaettir", "Stone Cost", 10,
                new ConfigDescription("Stone spent per throw.",
                    new AcceptableValueRange<int>(0, 200)));
            GrafFlint = config.Bind("Alfar - Grafvaettir", "Flint Cost", 5,
                new ConfigDescription("Flint spent per throw.",
                    new AcceptableValueRange<int>(0, 200)));
            // The comment in this description is the only guard on the cooldown and duration pair;
            // the range alone allows a cooldown of 0 with a duration of up to 900 seconds.
            GrafCooldown = config.Bind("Alfar - Grafvaettir", "Cooldown", 300f,
                new ConfigDescription(
                    "Seconds between throws; keep it well above the duration or they are permanent.",
                    new AcceptableValueRange<float>(0f, 3600f)));

            // The range starts at 0.2 rather than 0, so the climb speed can never be set to zero.
            LevitationRise = config.Bind("Alfar - Levitation", "Rise Speed", 2f,
                new ConfigDescription(
                    "Climb speed (m/s) while the jump key is held in the air.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            // A cost of 0 is allowed, and then levitation burns no eitr however long it lasts.
            LevitationCostPerSecond = config.Bind("Alfar - Levitation", "Eitr Per Second", 2f,
                new ConfigDescription("Eitr burned each second of levitation.",
                    new AcceptableValueRange<float>(0f, 50f)));
        }
    }
}

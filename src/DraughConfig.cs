/*
 * Holds the Draugh tuning values as static BepInEx config entries. The entries stay null until
 * Bind is called with the plugin's ConfigFile, and other code then reads each entry's Value. Each
 * entry is bound into a section named after its ability, with a default and an
 * AcceptableValueRange, so BepInEx keeps the stored value inside that range. Multipliers below 1
 * weaken a value and multipliers above 1 strengthen it. Fractions run from 0 to 1.
 */
using BepInEx.Configuration;

namespace RacesOfValheim
{
    /**
    * Every Draugh passive/tier tuning knob, bound to BepInEx's ConfigFile at load time.
    * Resistances are stored as multipliers (0.8f = 20% resistance) and fractions as 0-1 values.
    */
    public static class DraughConfig
    {
        /// <summary>
        /// Applied to the blunt, slash and pierce parts of hits the local Draugh takes. The 0 to 1
        /// range means it can only reduce them: at 0.8, 50 slash becomes 40.
        /// </summary>
        public static ConfigEntry<float> PhysicalResistMultiplier;
        /// <summary>
        /// The 1 to 3 range means fire and spirit hits can only grow: at 1.5, 20 fire becomes 30.
        /// </summary>
        public static ConfigEntry<float> FireSpiritWeaknessMultiplier;
        public static ConfigEntry<float> WetHealthRegenMultiplier;
        /// <summary>
        /// This is a 0 to 1 fraction of the physical damage dealt: at 0.2, a 100-damage hit adds 20
        /// poison.
        /// </summary>
        public static ConfigEntry<float> PoisonOnHitPercent;
        /// <summary>
        /// Measured in seconds. The 0.05 floor keeps the window from collapsing to nothing.
        /// </summary>
        public static ConfigEntry<float> ParryWindow;
        public static ConfigEntry<float> PoisonSplashDamage;
        public static ConfigEntry<float> StaggerCritMultiplier;
        public static ConfigEntry<float> DeathAuraRadius;
        /// <summary>
        /// Read only when Human Meat is registered, so a new value needs a restart. It scales Blood
        /// Pudding's health plus stamina, and its eitr.
        /// </summary>
        public static ConfigEntry<float> HumanMeatNourishmentMultiplier;

        public static ConfigEntry<float> NorthWindCooldown;
        public static ConfigEntry<float> NorthWindRadius;
        public static ConfigEntry<float> NorthWindFrostDamage;
        public static ConfigEntry<float> NorthWindPushForce;

        /// <summary>
        /// Undying Will's drain and interval together set the Eitr cost per second. For example, 2
        /// Eitr every 0.2 s is 10 Eitr per second.
        /// </summary>
        public static ConfigEntry<float> UndyingWillCooldown;
        public static ConfigEntry<float> UndyingWillEitrDrainPerTick;
        public static ConfigEntry<float> UndyingWillTickInterval;

        public static ConfigEntry<float> SwarmDetectionRadius;
        public static ConfigEntry<float> SwarmSpawnCooldown;
        public static ConfigEntry<int> SwarmSpawnCount;
        public static ConfigEntry<float> SwarmBroodLifetime;

        /// <summary>
        /// A fraction of max health: at 0.25, a player with 400 max health heals 100.
        /// </summary>
        public static ConfigEntry<float> StealBreathHealPercent;

        /**
        * Binds every entry below to its section of the config file, each with an acceptable value range.
        */
        public static void Bind(ConfigFile config)
        {
            // Each Bind call takes a section, a key, a default and a description. The
            // section-and-key pair identifies the entry in the file, so the same key, such as
            // "Cooldown", can appear in both the North Wind and the Undying Will sections.
            PhysicalResistMultiplier = config.Bind("Draugh - Passive Combat", "Physical Resist Multiplier",
                0.8f, new ConfigDescription("Multiplies incoming blunt/slash/pierce damage (0.8 = 20% resistance).", new AcceptableValueRange<float>(0f, 1f)));
            FireSpiritWeaknessMultiplier = config.Bind("Draugh - Passive Combat", "Fire/Spirit Weakness Multiplier",
                1.5f, new ConfigDescription("Multiplies incoming fire/spirit damage (1.5 = 50% weaker).", new AcceptableValueRange<float>(1f, 3f)));
            WetHealthRegenMultiplier = config.Bind("Draugh - Sunken Menace", "Wet Health Regen Multiplier",
                1.25f, new ConfigDescription("Health regen multiplier while Wet, tier 2+ (Wet heals instead of hurting).", new AcceptableValueRange<float>(1f, 3f)));
            PoisonOnHitPercent = config.Bind("Draugh - Rotting Edge", "Poison On Hit Percent",
                0.2f, new ConfigDescription("Fraction of physical damage dealt added as poison, tier 3+.", new AcceptableValueRange<float>(0f, 1f)));
            ParryWindow = config.Bind("Draugh - Rotting Edge", "Parry Window",
                0.25f, new ConfigDescription("Seconds after a block still counts as a parry for Poison Splash/North Wind.", new AcceptableValueRange<float>(0.05f, 1f)));
            PoisonSplashDamage = config.Bind("Draugh - Rotting Edge", "Poison Splash Damage",
                40f, new ConfigDescription("Flat poison damage dealt to whoever you parry, tier 3+.", new AcceptableValueRange<float>(0f, 200f)));
            StaggerCritMultiplier = config.Bind("Draugh - Undead Fortitude", "Stagger Crit Multiplier",
                1.3f, new ConfigDescription("Multiplies physical damage dealt to staggered enemies, tier 4+.", new AcceptableValueRange<float>(1f, 3f)));
            DeathAuraRadius = config.Bind("Draugh - Undead Fortitude", "Death Aura Radius",
                100f, new ConfigDescription("Meters within which an ally's death drops Human Meat for you, tier 4+.", new AcceptableValueRange<float>(10f, 300f)));
            // The 0.1 floor keeps the nourishment scaling from reaching zero.
            HumanMeatNourishmentMultiplier = config.Bind("Draugh - Undead Fortitude", "Human Meat Nourishment Multiplier",
                1.0f, new ConfigDescription("Scales Human Meat's health, stamina and eitr against the Blood Pudding it is built from. Read once at start-up.", new AcceptableValueRange<float>(0.1f, 3f)));

            // A cooldown of 0 is inside the allowed range.
            NorthWindCooldown = config.Bind("Draugh - North Wind", "Cooldown",
                20f, new ConfigDescription("Seconds between North Wind triggers, tier 5+.", new AcceptableValueRange<float>(0f, 120f)));
            NorthWindRadius = config.Bind("Draugh - North Wind", "Radius",
                8f, new ConfigDescription("Meters from you that North Wind damages.", new AcceptableValueRange<float>(1f, 30f)));
            NorthWindFrostDamage = config.Bind("Draugh - North Wind", "Frost Damage",
                50f, new ConfigDescription("Flat frost damage dealt to everything in range.", new AcceptableValueRange<float>(0f, 200f)));
            NorthWindPushForce = config.Bind("Draugh - North Wind", "Push Force",
                20f, new ConfigDescription("Knockback applied to everything hit.", new AcceptableValueRange<float>(0f, 100f)));

            // Allows up to 3600 seconds. The default of 600 is ten minutes between triggers.
            UndyingWillCooldown = config.Bind("Draugh - Undying Will", "Cooldown",
                600f, new ConfigDescription("Seconds between Undying Will triggers, tier 6+.", new AcceptableValueRange<float>(0f, 3600f)));
            UndyingWillEitrDrainPerTick = config.Bind("Draugh - Undying Will", "Eitr Drain Per Tick",
                2f, new ConfigDescription("Eitr spent per tick while surviving on borrowed time.", new AcceptableValueRange<float>(0f, 20f)));
            UndyingWillTickInterval = config.Bind("Draugh - Undying Will", "Tick Interval",
                0.2f, new ConfigDescription("Seconds between Eitr drain ticks.", new AcceptableValueRange<float>(0.05f, 2f)));

            SwarmDetectionRadius = config.Bind("Draugh - Swarm Of Terror", "Melee Detection Radius",
                5f, new ConfigDescription("Meters within which a hit taken counts as melee and can trigger a spawn, tier 7+.", new AcceptableValueRange<float>(1f, 20f)));
            SwarmSpawnCooldown = config.Bind("Draugh - Swarm Of Terror", "Spawn Cooldown",
                10f, new ConfigDescription("Seconds between spawns.", new AcceptableValueRange<float>(0f, 60f)));
            // The only integer entry, bound with an int range of 1 to 10, so every trigger spawns
            // at least one broodling.
            SwarmSpawnCount = config.Bind("Draugh - Swarm Of Terror", "Spawn Count",
                2, new ConfigDescription("Friendly Seeker Broodlings spawned per trigger.", new AcceptableValueRange<int>(1, 10)));
            SwarmBroodLifetime = config.Bind("Draugh - Swarm Of Terror", "Brood Lifetime",
                9.5f, new ConfigDescription("Seconds a spawned broodling survives before it dies on its own.", new AcceptableValueRange<float>(1f, 60f)));

            // The 0 to 1 range caps this heal at the player's full max health.
            StealBreathHealPercent = config.Bind("Draugh - Steal Their Breath", "Heal Percent",
                0.25f, new ConfigDescription("Fraction of max health healed when a kill cancels an in-progress Undying Will death, tier 8+.", new AcceptableValueRange<float>(0f, 1f)));
        }
    }
}

/*
 * Declares every tunable cost, cap, range and timing of the Alfar faction base as static BepInEx
 * config entries and binds them all to one config file. Bind must run once before anything reads
 * these fields, because each stays null until it is bound. Entries are grouped by section, so one
 * key such as Bronze Cost can repeat across sections without clashing. Numeric entries carry an
 * acceptable range that BepInEx clamps values into. The two name lists are free text, and one of
 * them has its older default moved up after binding.
 */
using BepInEx.Configuration;

namespace RacesOfValheim
{
    /// <summary>
    /// Holds only static state, one entry per setting, shared by every reader in the process.
    /// </summary>
    public static class AlfarNexusConfig
    {
        public const int ConstructState = 6;

        /// <summary>
        /// Metres; clamped to 10 to 150, so a file value of 200 reads back as 150.
        /// </summary>
        public static ConfigEntry<float> NexusRadius;
        public static ConfigEntry<float> NexusDensityKm2;
        public static ConfigEntry<int> NexusBronze;
        public static ConfigEntry<int> NexusStone;

        /// <summary>
        /// Drone settings: cost, how many one nexus keeps, survivability, the defensive zap, and
        /// what the drones mine and pick.
        /// </summary>
        public static ConfigEntry<int> DroneBronze;
        public static ConfigEntry<int> DroneCap;
        public static ConfigEntry<float> DroneHealth;
        public static ConfigEntry<float> DroneZapDamage;
        public static ConfigEntry<float> DroneZapInterval;
        /// <summary>
        /// Free text with no acceptable range, so any string is taken, an empty one included.
        /// </summary>
        public static ConfigEntry<string> MinerDeposits;
        public static ConfigEntry<float> MinerDamage;
        public static ConfigEntry<string> WildPickables;

        /// <summary>
        /// Three construct kinds, each with a metal, a crystal and an eitr cost and a cap. The
        /// metal differs by kind, though every field says Metal: bronze for Neist, iron for Elding
        /// and black metal for Stein, as their keys and descriptions show.
        /// </summary>
        public static ConfigEntry<int> NeistMetal;
        public static ConfigEntry<int> NeistCrystal;
        public static ConfigEntry<int> NeistEitr;
        public static ConfigEntry<int> NeistCap;
        public static ConfigEntry<int> EldingMetal;
        public static ConfigEntry<int> EldingCrystal;
        public static ConfigEntry<int> EldingEitr;
        public static ConfigEntry<int> EldingCap;
        public static ConfigEntry<int> SteinMetal;
        public static ConfigEntry<int> SteinCrystal;
        public static ConfigEntry<int> SteinEitr;
        public static ConfigEntry<int> SteinCap;
        /// <summary>
        /// Leash and alert range apply to all three kinds alike.
        /// </summary>
        public static ConfigEntry<float> ConstructLeash;
        public static ConfigEntry<float> ConstructAlertRange;
        public static ConfigEntry<float> WitherSeconds;
        public static ConfigEntry<float> SphereDamage;
        public static ConfigEntry<float> SphereIntervalSeconds;
        public static ConfigEntry<float> SphereRange;

        /// <summary>
        /// Crystal settings: the one-off upgrade cost, the storage cap and the production time.
        /// </summary>
        public static ConfigEntry<int> UpgradeCrystals;
        public static ConfigEntry<int> CrystalCap;
        public static ConfigEntry<float> CrystalTimeFactor;

        /// <summary>
        /// Prismavard tower settings; health and scale are factors against the charred ballista,
        /// not absolute values.
        /// </summary>
        public static ConfigEntry<int> TowerBronze;
        public static ConfigEntry<int> TowerCrystal;
        public static ConfigEntry<float> TowerHealthFactor;
        public static ConfigEntry<float> TowerDamage;
        public static ConfigEntry<float> TowerScale;

        /// <summary>
        /// Ljosgard garden settings, plus the eye count in two chest prices.
        /// </summary>
        public static ConfigEntry<int> GardBronze;
        public static ConfigEntry<int> GardMushrooms;
        public static ConfigEntry<float> GardSecondsPerSap;
        public static ConfigEntry<int> GardCapacity;
        public static ConfigEntry<int> ChestEyes;

        /// <summary>
        /// Each Bind call takes the value already in the file for that section and key, or writes
        /// the default if the file has none. Lookup is by section and key, so renaming either
        /// leaves a player's saved value behind and the default returns.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            NexusRadius = config.Bind("Alfar - Nexus", "Radius", 40f, new ConfigDescription(
                "Metres around a Ljoskjarne where its drones work and its towers run.", new AcceptableValueRange<float>(10f, 150f)));
            // Clamped to 0.1 to 20 square kilometres.
            NexusDensityKm2 = config.Bind("Alfar - Nexus", "Density Km2", 1.6f, new ConfigDescription(
                "At most one Ljoskjarne per this many square kilometres.", new AcceptableValueRange<float>(0.1f, 20f)));
            NexusBronze = config.Bind("Alfar - Nexus", "Bronze Cost", 40, new ConfigDescription(
                "Bronze to build a Ljoskjarne.", new AcceptableValueRange<int>(0, 500)));
            NexusStone = config.Bind("Alfar - Nexus", "Stone Cost", 30, new ConfigDescription(
                "Stone to build a Ljoskjarne.", new AcceptableValueRange<int>(0, 500)));

            DroneBronze = config.Bind("Alfar - Drones", "Bronze Cost", 8, new ConfigDescription(
                "Bronze for each Ljosvaettir.", new AcceptableValueRange<int>(0, 200)));
            // May be 0; the range allows it.
            DroneCap = config.Bind("Alfar - Drones", "Cap Per Nexus", 6, new ConfigDescription(
                "Most drones one Ljoskjarne keeps.", new AcceptableValueRange<int>(0, 50)));
            DroneHealth = config.Bind("Alfar - Drones", "Health", 25f, new ConfigDescription(
                "A drone's health and shield (a Deathsquito has 10).", new AcceptableValueRange<float>(1f, 1000f)));
            DroneZapDamage = config.Bind("Alfar - Drones", "Zap Damage", 1f, new ConfigDescription(
                "Lightning damage of a drone's defensive zap.", new AcceptableValueRange<float>(0f, 100f)));
            DroneZapInterval = config.Bind("Alfar - Drones", "Zap Interval", 2f, new ConfigDescription(
                "Seconds between a drone's zaps.", new AcceptableValueRange<float>(0.2f, 30f)));
            // Unlike the numeric entries, this has no acceptable range, so nothing here checks the
            // names it lists.
            MinerDeposits = config.Bind("Alfar - Drones", "Mining Targets", "rock4_copper,MineRock_Copper,MineRock_Tin,MineRock_Iron,mudpile,silvervein,rock3_silver,giant_brain", new ConfigDescription(
                "Comma separated parts of prefab names the mining drones dig (case does not matter). Soft tissue comes from giant_brain."));
            // The comparison is exact and case-sensitive, so a list a player reordered, respaced
            // or changed in any way is kept as it is. Only the untouched older default gains
            // rock4_copper and mudpile.
            if (MinerDeposits.Value == "MineRock_Copper,MineRock_Tin,MineRock_Iron,silvervein,rock3_silver,giant_brain")
            {
                // The older default; config files keep their value once
                // written, so an unedited one is moved up to the current default.
                MinerDeposits.Value = "rock4_copper,MineRock_Copper,MineRock_Tin,MineRock_Iron,mudpile,silvervein,rock3_silver,giant_brain";
            }
            // Per second and per drone, by the description; clamped to 1 to 1000.
            MinerDamage = config.Bind("Alfar - Drones", "Mining Damage", 40f, new ConfigDescription(
                "Pickaxe damage each mining drone does per second to a deposit.", new AcceptableValueRange<float>(1f, 1000f)));
            // Free text like the mining list, with no acceptable range.
            WildPickables = config.Bind("Alfar - Drones", "Wild Plants Harvested", "Pickable_Mushroom,Pickable_Dandelion,Pickable_Thistle,RaspberryBush,BlueberryBush,CloudberryBush", new ConfigDescription(
                "Comma separated parts of prefab names of WILD plants the drones pick without replanting (mushrooms, berry bushes, flowers). Trees are never touched. Cultivated crops are always replanted."));

            NeistMetal = config.Bind("Alfar - Constructs", "Neistvordr Bronze", 20, new ConfigDescription(
                "Bronze for a Neistvordr.", new AcceptableValueRange<int>(0, 500)));
            NeistCrystal = config.Bind("Alfar - Constructs", "Neistvordr Crystal", 3, new ConfigDescription(
                "Crystals for a Neistvordr.", new AcceptableValueRange<int>(0, 50)));
            NeistEitr = config.Bind("Alfar - Constructs", "Neistvordr Refined Eitr", 3, new ConfigDescription(
                "Refined eitr for a Neistvordr.", new AcceptableValueRange<int>(0, 50)));
            NeistCap = config.Bind("Alfar - Constructs", "Neistvordr Cap", 4, new ConfigDescription(
                "Most Neistvordr one Ljoskjarne keeps.", new AcceptableValueRange<int>(0, 50)));
            EldingMetal = config.Bind("Alfar - Constructs", "Eldingvordr Iron", 20, new ConfigDescription(
                "Iron for an Eldingvordr.", new AcceptableValueRange<int>(0, 500)));
            EldingCrystal = config.Bind("Alfar - Constructs", "Eldingvordr Crystal", 5, new ConfigDescription(
                "Crystals for an Eldingvordr.", new AcceptableValueRange<int>(0, 50)));
            EldingEitr = config.Bind("Alfar - Constructs", "Eldingvordr Refined Eitr", 4, new ConfigDescription(
                "Refined eitr for an Eldingvordr.", new AcceptableValueRange<int>(0, 50)));
            EldingCap = config.Bind("Alfar - Constructs", "Eldingvordr Cap", 4, new ConfigDescription(
                "Most Eldingvordr one Ljoskjarne keeps.", new AcceptableValueRange<int>(0, 50)));
            SteinMetal = config.Bind("Alfar - Constructs", "Steinvordr Black Metal", 20, new ConfigDescription(
                "Black metal for a Steinvordr.", new AcceptableValueRange<int>(0, 500)));
            SteinCrystal = config.Bind("Alfar - Constructs", "Steinvordr Crystal", 8, new ConfigDescription(
                "Crystals for a Steinvordr.", new AcceptableValueRange<int>(0, 50)));
            SteinEitr = config.Bind("Alfar - Constructs", "Steinvordr Refined Eitr", 6, new ConfigDescription(
                "Refined eitr for a Steinvordr.", new AcceptableValueRange<int>(0, 50)));
            // Defaults to a single Steinvordr per nexus, against four of each other kind.
            SteinCap = config.Bind("Alfar - Constructs", "Steinvordr Cap", 1, new ConfigDescription(
                "Most Steinvordr one Ljoskjarne keeps.", new AcceptableValueRange<int>(0, 50)));
            ConstructLeash = config.Bind("Alfar - Constructs", "Leash Range", 12f, new ConfigDescription(
                "How far a construct wanders from its Ljoskjarne when not following.", new AcceptableValueRange<float>(2f, 80f)));
            ConstructAlertRange = config.Bind("Alfar - Constructs", "Alert Range", 25f, new ConfigDescription(
                "How far a construct notices and chases enemies.", new AcceptableValueRange<float>(5f, 100f)));
            // May be 0, which the range allows, unlike most other timings here.
            WitherSeconds = config.Bind("Alfar - Constructs", "Wither Seconds", 60f, new ConfigDescription(
                "How long creatures last after their Ljoskjarne falls.", new AcceptableValueRange<float>(0f, 600f)));
            SphereDamage = config.Bind("Alfar - Constructs", "Sphere Damage", 80f, new ConfigDescription(
                "Lightning damage of the Eldingvordr's sphere.", new AcceptableValueRange<float>(1f, 1000f)));
            // At least 0.5 seconds, so the shot interval can never reach zero.
            SphereIntervalSeconds = config.Bind("Alfar - Constructs", "Sphere Interval", 8f, new ConfigDescription(
                "Seconds between the Eldingvordr's shots.", new AcceptableValueRange<float>(0.5f, 60f)));
            SphereRange = config.Bind("Alfar - Constructs", "Sphere Range", 30f, new ConfigDescription(
                "How far the Eldingvordr shoots.", new AcceptableValueRange<float>(5f, 80f)));

            // May be 0; the range allows it.
            UpgradeCrystals = config.Bind("Alfar - Crystals", "Upgrade Cost", 20, new ConfigDescription(
                "Crystals the player must find for the Kristallvigsla.", new AcceptableValueRange<int>(0, 200)));
            // The minimum is 1, so the cap is never zero.
            CrystalCap = config.Bind("Alfar - Crystals", "Stored Cap", 20, new ConfigDescription(
                "Most crystals the Ljoskjarne holds before it stops making them.", new AcceptableValueRange<int>(1, 200)));
            // A multiplier on the beehive's time: at the default 2 a crystal takes twice one
            // honey's time, and at 0.1 a tenth of it.
            CrystalTimeFactor = config.Bind("Alfar - Crystals", "Time Factor", 2f, new ConfigDescription(
                "A crystal takes this many times a vanilla beehive's time for one honey.", new AcceptableValueRange<float>(0.1f, 20f)));

            TowerBronze = config.Bind("Alfar - Towers", "Bronze Cost", 25, new ConfigDescription(
                "Bronze for a Prismavard.", new AcceptableValueRange<int>(0, 500)));
            TowerCrystal = config.Bind("Alfar - Towers", "Crystal Cost", 2, new ConfigDescription(
                "Crystals for a Prismavard.", new AcceptableValueRange<int>(0, 50)));
            // By its description, the default 0.5 against the ballista's 400 gives 200 health. The
            // range runs from 0.05, which gives 20, to 3, which gives 1200.
            TowerHealthFactor = config.Bind("Alfar - Towers", "Health Factor", 0.5f, new ConfigDescription(
                "A Prismavard's health against the charred ballista's 400.", new AcceptableValueRange<float>(0.05f, 3f)));
            TowerDamage = config.Bind("Alfar - Towers", "Bolt Damage", 40f, new ConfigDescription(
                "Lightning damage of a Prismavard's bolt.", new AcceptableValueRange<float>(1f, 1000f)));
            // A size factor against the ballista, clamped to 0.2 to 2.
            TowerScale = config.Bind("Alfar - Towers", "Scale", 0.6f, new ConfigDescription(
                "Size of a Prismavard against the charred ballista.", new AcceptableValueRange<float>(0.2f, 2f)));

            GardBronze = config.Bind("Alfar - Ljosgard", "Bronze Cost", 40, new ConfigDescription(
                "Bronze for a Ljosgard.", new AcceptableValueRange<int>(0, 500)));
            // One count used for two items: the default 10 means ten Jotun Puffs and ten Magecap.
            GardMushrooms = config.Bind("Alfar - Ljosgard", "Mushrooms Cost", 10, new ConfigDescription(
                "Jotun Puffs AND Magecap, this many of each, to build a Ljosgard.", new AcceptableValueRange<int>(0, 100)));
            // By the descriptions, the defaults of 600 seconds per sap and a capacity of 10 take
            // 6000 seconds, 100 minutes, to fill from empty.
            GardSecondsPerSap = config.Bind("Alfar - Ljosgard", "Seconds Per Sap", 600f, new ConfigDescription(
                "Seconds to turn one Jotun Puffs and one Magecap into a Sap.", new AcceptableValueRange<float>(10f, 7200f)));
            // The minimum is 1, so the garden always holds at least one sap.
            GardCapacity = config.Bind("Alfar - Ljosgard", "Sap Capacity", 10, new ConfigDescription(
                "Sap the Ljosgard holds before it stops.", new AcceptableValueRange<int>(1, 200)));
            // One count shared by the prices of both chests.
            ChestEyes = config.Bind("Alfar - Ljosgard", "Chest Greydwarf Eyes", 3, new ConfigDescription(
                "Greydwarf eyes in the price of the entry chest and the wood chest.", new AcceptableValueRange<int>(0, 50)));
        }
    }
}

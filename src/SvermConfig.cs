/*
 * Holds the Sverm race's fixed tuning values and the user-editable settings built on them.
 * SvermConfig is a set of constants and read-only fields: state thresholds, prefab and effect
 * names, colours, radii, timers and per-state lookup tables indexed by chitin state 0 through 8.
 * SvermConfigManagement.Bind registers BepInEx config entries, and most of them take a SvermConfig
 * value as their default. Its getters read an entry's Value and fall back to that same default
 * while the entry field is still null, which is the case before Bind has run. A few getters also
 * clamp out-of-range input back to a usable value.
 */
using System;
using UnityEngine;
using BepInEx.Configuration;

namespace RacesOfValheim
{
    /// <summary>
    /// Static defaults with no state of its own. The *State constants are thresholds on the same 0
    /// to 8 chitin state scale that the per-state arrays below are indexed by. Several features
    /// share a threshold, for example 2, 4, 6 and 7.
    /// </summary>
    public static class SvermConfig
    {
        /// <summary>
        /// Identifier string for this race. Every place that compares against it has to use exactly
        /// this spelling.
        /// </summary>
        public const string RaceId = "Sverm";

        #region ZDO state values

        /// <summary>
        /// Names for the two Ravager status effects, the stats effect and a ZDO key. Changing
        /// StateZdoKey means values already stored under the old key name are no longer found under
        /// the new one.
        /// </summary>
        public const string StatsSE       = "SE_SvermStats";
        public const string RavagerSE     = "SE_SvermRavagerForm";
        public const string RavagerCdSE   = "SE_SvermRavagerCooldown";
        public const string StateZdoKey   = "RacesOfValheim_SvermState";

        // Chitin
        public const int  AnnealedChitinState  = 8;
        /// <summary>
        /// Constant value. Its meaning is not shown here.
        /// </summary>
        public const int  ArmorReferenceQuality = 4;

        public static readonly float BluntWeakness     = 0.4f;
        public static readonly float FireWeakness      = 0.4f;
        public const int  SeedsEdibleState     = 3;
        public const string RoyalJellyPrefab   = "RoyalJelly";

        /// <summary>
        /// Converts 0 to 255 byte channels into Unity's 0 to 1 float channels, with alpha always
        /// set to 1. For example, Hex(184, 95, 92) gives about (0.722, 0.373, 0.361, 1). Inputs are
        /// not clamped, so a channel above 255 produces a component above 1.
        /// </summary>
        private static Color Hex(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        // Sets are (chest, legs, helm). Index = chitin STATE (0=unchitined)
        public static readonly string[][] ArmorReferenceSets = new string[][]
        {
            null,
            new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" },
            new[] { "ArmorBronzeChest",  "ArmorBronzeLegs",  "HelmetBronze"  },
            new[] { "ArmorIronChest",    "ArmorIronLegs",    "HelmetIron"    },
            new[] { "ArmorWolfChest",    "ArmorWolfLegs",    "HelmetDrake"   },
            new[] { "ArmorPaddedCuirass","ArmorPaddedGreaves","HelmetPadded" },
            new[] { "ArmorCarapaceChest","ArmorCarapaceLegs","HelmetCarapace"},
            new[] { "ArmorFlametalChest","ArmorFlametalLegs","HelmetFlametal"},
            new[] { "ArmorFlametalChest","ArmorFlametalLegs","HelmetFlametal"}
        };

        // Metabolic Surge
        public const int  MetabolicSurgeState  = 2;
        /// <summary>
        /// Constant value. Its meaning is not shown here.
        /// </summary>
        public static readonly float FireResistanceAtFader = 0.4f;

        // Emberform
        public static readonly float FaderArmorBonus = 10f;

        // Molted carapace visuals
        public const string CarapaceChestVisual   = "ArmorCarapaceChest";
        /// <summary>
        /// These three names are the same ones used by the state-6 entry of ArmorReferenceSets.
        /// </summary>
        public const string CarapaceLegsVisual    = "ArmorCarapaceLegs";
        public const string CarapaceHelmetVisual  = "HelmetCarapace";

        // Metamorphosis
        public const int  VentralPouchesState  = 2;
        /// <summary>
        /// The slots are listed in chest, legs, helmet order, which is the same order used inside
        /// each ArmorReferenceSets entry.
        /// </summary>
        public static readonly ItemDrop.ItemData.ItemType[] SealedSlots =
            { ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
              ItemDrop.ItemData.ItemType.Helmet };

        // Weapon
        public const int  GrindingMandiblesState = 3;
        /// <summary>
        /// Default for the Digestion Rate setting, in biomass per second. For 1000 units at this
        /// rate, 1000 / 5 = 200 seconds.
        /// </summary>
        public static readonly float BiomassDigestRate = 5f;

        // Unarmed damage
        public static readonly string[] ClawPrefabFallbacks = new[]
        {
            "FistBjornUndeadClaw", "FistBjornClawUndead",
            "FistUnbjornClaw", "FistBjornClaw"
        };
        /// <summary>
        /// Constant value. Its meaning is not shown here.
        /// </summary>
        public static readonly float ClawLength = 0.22f;
        /// <summary>
        /// Indexed by chitin state, with nine entries for states 0 through 8. For example, state 3
        /// gives 0.55, and state 0 gives 0, so no claw share applies there. States 7 and 8 both
        /// give 1.
        /// </summary>
        public static readonly float[] ClawDamagePercentByState = new[]
        {
            0f, 0.35f, 0.45f, 0.55f, 0.7f, 0.85f, 0.95f, 1f, 1f
        };
        /// <summary>
        /// Fraction constant with no other use shown here.
        /// </summary>
        public static readonly float ClawFireFraction = 0.30f;
        // Vitellogenin
        public static readonly float RawMeatFraction  = 0.70f;
        /// <summary>
        /// Multiplier constant with no other use shown here.
        /// </summary>
        public static readonly float HoneyMultiplier  = 2f;

        // Royal Jelly
        public static readonly float RoyalJellyHealing = 90f;
        /// <summary>
        /// The Royal Jelly health, stamina and eitr values all equal the healing value of 90.
        /// </summary>
        public static readonly float RoyalJellyHealth  = 90f;
        public static readonly float RoyalJellyStamina = 90f;
        public static readonly float RoyalJellyEitr    = 90f;
        /// <summary>
        /// 2400 seconds is 40 minutes.
        /// </summary>
        public static readonly float RoyalJellyDuration = 2400f;
        public static readonly float RoyalJellyRegen   = 5f;

        // Sensory Antennae
        public const int  SensoryAntennaeState = 3;
        /// <summary>
        /// Fractional discounts and bonuses. Their use is not shown here.
        /// </summary>
        public static readonly float RunStaminaDiscount = 0.2f;
        public static readonly float JumpStaminaDiscount = 0.2f;
        public static readonly float JumpBonus = 0.15f;
        public static readonly float CarryWeightBonus = 100f;

        /// <summary>
        /// Default antenna scan values. AntennaeInterval is 2, so if it is used as seconds between
        /// scans, each scan covers a 30 radius.
        /// </summary>
        public static readonly float AntennaeRadius      = 30f;
        public static readonly float AntennaeInterval    = 2f;
        public static readonly float AntennaeLightRange  = 4f;
        public static readonly float AntennaeLightIntensity = 1.4f;
        /// <summary>
        /// Four tint colours, all with channels at or below 1, so none of them is HDR.
        /// </summary>
        public static readonly Color AntennaeHostileColor      = new Color(1f, 0.15f, 0.10f, 1f);
        public static readonly Color AntennaePassiveColor      = new Color(0.25f, 1f, 0.30f, 1f);
        public static readonly Color AntennaeInvertebrateColor = new Color(1f, 0.90f, 0.20f, 1f);
        public static readonly Color AntennaeKinColor          = new Color(0.35f, 0.75f, 1f, 1f);

        // Venom
        public const int  VenomGlandsState     = 4;
        /// <summary>
        /// Per-state amount for venom. Its use is not shown here.
        /// </summary>
        public static readonly float VenomPerState = 6f;

        // Acid Hemolymph
        public const int  AcidHemolymphState   = 4;
        /// <summary>
        /// Per-state amount and a range for acid hemolymph. Their use is not shown here.
        /// </summary>
        public static readonly float HemolymphPerState = 5f;
        public static readonly float HemolymphRange    = 4f;

        // Vestigial Wings
        public const int  VestigialWingsState  = 5;
        /// <summary>
        /// Defaults for the Dorsal Spines settings. SpineSizeSmall and SpineSizeFull are heights in
        /// metres according to the setting descriptions below.
        /// </summary>
        public static readonly float SpineSizeSmall  = 0.315f;
        public static readonly float SpineSizeFull   = 0.56f;
        public static readonly float SpineRotationX = 0f;
        public static readonly float SpineRotationY = -90f;
        public static readonly float SpineRotationZ = 90f;
        public static readonly float SpineOffsetY    = 0f;
        /// <summary>
        /// Name of the prefab used for the spines.
        /// </summary>
        public const string SpinesPrefab       = "UndeadBjornRibcage";
        /// <summary>
        /// Bone used for the spines when the Bone setting is blank. The migration in Bind also
        /// writes this value back over the old name.
        /// </summary>
        public const string SpineBoneName      = "Spine2";

        // Glide
        public const string GlideMotesPrefab   = "FireFlies";

        // Ravagerform
        public const int  RavagerFormState     = 6;
        /// <summary>
        /// The Ravager form lasts 120 seconds and its cooldown lasts 300 seconds.
        /// </summary>
        public static readonly float RavagerDurationSeconds   = 120f;
        public static readonly float RavagerCooldownSeconds   = 300f;
        public static readonly float RavagerArmorMultiplier   = 2f;
        /// <summary>
        /// Prefab and attack names for the Ravager form, taken as given.
        /// </summary>
        public const string RavagerCreature    = "SeekerBrute";
        public const string RavagerBiteWeapon  = "SeekerBrute_bite";
        public const string RavagerRamWeapon   = "SeekerBrute_ram";
        public const string RavagerSlamWeapon  = "SeekerBrute_groundslam";
        public const string RavagerTauntWeapon = "SeekerBrute_Taunt";
        /// <summary>
        /// Taunt timing and reach for the Ravager form.
        /// </summary>
        public static readonly float RavagerTauntCooldownSeconds = 10f;
        public static readonly float RavagerTauntRadius   = 3f;
        /// <summary>
        /// Three candidate names are given for each of these effects. The lookup code is not shown,
        /// so which name wins is not stated here.
        /// </summary>
        public static readonly string[] RavagerTauntSoundEffects = { "sfx_seeker_brute_taunt", "sfx_seekerbrute_taunt", "sfx_seeker_taunt" };
        public static readonly string[] RavagerMorphInEffects    = { "fx_seeker_brute_spawn", "fx_seeker_spawn", "vfx_boar_death" };
        public static readonly string[] RavagerMorphOutEffects   = { "fx_seeker_brute_death", "fx_seeker_death", "vfx_boar_death" };

        // Eitr
        public const int  EitrSacsState        = 6;
        /// <summary>
        /// Fraction used for eitr regeneration. Its use is not shown here.
        /// </summary>
        public static readonly float EitrRegenFraction = 0.5f;

        // Majestic Carapace
        public const int  MajesticCarapaceState = 7;
        /// <summary>
        /// Listed in the same chest, legs, helmet order as ArmorReferenceSets.
        /// </summary>
        public static readonly string[] EitrReferenceSet = { "ArmorMageChest", "ArmorMageLegs", "HelmetMage" };

        // Surrenal Glands
        public const int  SurrenalGlandsState  = 7;

        // Full Wingspan
        public const int  FullWingspanState    = 7;

        // Body scale
        public static readonly float BodyScaleAtQueen = 1.1f;

        // Carapace regeneration
        public const int  CarapaceRegenState   = 8;
        /// <summary>
        /// At 0.5 per second, regenerating 30 takes 60 seconds.
        /// </summary>
        public static readonly float CarapaceRegenPerSecond = 0.5f;

        #endregion

        #region Visuals

        /// <summary>
        /// Hex(36, 27, 21) is about (0.141, 0.106, 0.082), a near-black tone.
        /// </summary>
        public static readonly Color SkinColor     = Hex(36, 27, 21);
        /// <summary>
        /// Hex(184, 95, 92) is about (0.722, 0.373, 0.361).
        /// </summary>
        public static readonly Color MembraneColor = Hex(184, 95, 92);

        // Exoskeleton armor tint. Index = chitin STATE (0=unchitined, 1..8).
        public static readonly Color[] CarapaceTintByState = new Color[]
        {
            Color.white,
            Hex(176, 163, 200), Hex(155, 136, 184), Hex(134, 112, 159),
            Hex(124,  96, 121), Hex(138,  98,  73), Hex(139,  94,  52),
            Hex(74, 50, 32), Hex(20, 16, 12)
        };

        /// <summary>
        /// The red channel of 3.2 is above 1, so this is an HDR colour. Whatever scales it decides
        /// how far it exceeds normal range.
        /// </summary>
        public static readonly Color EmberEmission = new Color(3.2f, 0.300f, 0.06f, 1f);
        /// <summary>
        /// 1/16 is 0.0625. This is the default that the Glow Strength setting is bound with.
        /// </summary>
        public static readonly float EmberGlowStrength = 1f/16f;

        /// <summary>
        /// The red channel of 3.4 makes this an HDR colour as well.
        /// </summary>
        public static readonly Color EyeColor  = new Color(3.4f, 0.120f, 0.08f, 1f);
        /// <summary>
        /// Glow strength for the eye colour. Its use is not shown here.
        /// </summary>
        public static readonly float EyeGlowStrength = 0.22f;

        #endregion

        #region Hive Mind

        /// <summary>
        /// π × 908² is about 2.59 million square metres.
        /// </summary>
        public static readonly float HiveDensityRadius = 908f;
        /// <summary>
        /// Default for Nests per Radius. The NestMax getter never reports less than 1.
        /// </summary>
        public const int  HiveDensityMax       = 2;
        /// <summary>
        /// Default aura radius. The AuraRadius getter also returns this value when the setting is
        /// 0.01 or below.
        /// </summary>
        public static readonly float HiveAuraRadius    = 10f;
        /// <summary>
        /// Constant interval value. Its use is not shown here.
        /// </summary>
        public static readonly float HiveAuraSweepInterval = 5f;
        /// <summary>
        /// Default for Beehives per Aura.
        /// </summary>
        public const int  HiveAuraBeehiveMax   = 10;
        /// <summary>
        /// Beehive honey and infection values. Their use is not shown here.
        /// </summary>
        public const int  BeehiveBaseMaxHoney  = 4;
        public const int  RoyalJellyHiveState  = 6;
        public static readonly float BeehiveInfectionSeconds = 60f;
        public static readonly float BeehiveSpeedMultiplier  = 2f;
        public static readonly float BeehiveCapacityMultiplier = 3f;
        /// <summary>
        /// Prefab name for the egg. HiveEggSize and HiveEggHeight are its default size and height
        /// in metres.
        /// </summary>
        public const string HiveEggPrefab      = "SeekerEgg";
        public static readonly float HiveEggSize = 0.55f;
        public static readonly float HiveEggHeight = 0.45f;
        /// <summary>
        /// HiveScale, NestVfxScale and BeehiveVfxScale are the defaults for the Nest Scale, Nest
        /// Swarm Scale and Beehive Swarm Scale settings.
        /// </summary>
        public static readonly float HiveScale = 0.75f;
        public static readonly float NestVfxScale = 1.5f;
        public static readonly float BeehiveVfxScale = 0.5f;
        /// <summary>
        /// StomachSize and StomachHeight are the defaults for the Stomach settings. A height of 0
        /// puts it on the ground.
        /// </summary>
        public static readonly float StomachSize = 1.4f;
        public static readonly float StomachHeight = 0f;
        /// <summary>
        /// Default for Market Bench Size.
        /// </summary>
        public static readonly float MarketSize = 1.6f;
        /// <summary>
        /// The leading $ marks this as a localization token rather than display text.
        /// </summary>
        public const string WorkerDisplayName = "$rov_creature_sverm_worker_name";
        /// <summary>
        /// Worker scale and stat fractions, each at half.
        /// </summary>
        public static readonly float WorkerScale = 0.5f;
        public static readonly float WorkerHealthFraction = 0.5f;
        public static readonly float WorkerDamageFraction = 0.5f;
        /// <summary>
        /// Worker timers and ranges. WorkerChestRange is the default for the Chest Range setting.
        /// </summary>
        public static readonly float WorkerSpawnInterval = 120f;
        public static readonly float WorkerRepairRange = 10f;
        public static readonly float WorkerRepairInterval = 5f;
        public static readonly float WorkerChestRange = 3f;
        public static readonly float WorkerRoundInterval = 4f;
        /// <summary>
        /// Biomass tank values. How they combine per stage is not shown here.
        /// </summary>
        public static readonly float BiomassTankBase = 1000f;
        public static readonly float BiomassTankPerStage = 500f;
        public static readonly float BiomassTankHeadroom = 500f;
        public static readonly float WoodBiomassValue = 5f;
        /// <summary>
        /// Default for Growth At Last Stage.
        /// </summary>
        public static readonly float HiveStageGrowth = 1.75f;
        /// <summary>
        /// Unlock threshold for the hive.
        /// </summary>
        public const int HiveUnlockState = 3;
        /// <summary>
        /// Default per-type colony caps. They seed the Colony Caps config entries, and the getters
        /// in SvermConfigManagement are what report the live values.
        /// </summary>
        public const int CapBrood   = 8;
        public const int CapSeeker  = 6;
        public const int CapSoldier = 3;
        public const int CapGjall   = 2;
        public const int CapBlisterTick = 10;
        public const int CapFarmers = 6;
        public const int CapHaulers = 3;
        /// <summary>
        /// Per-beehive count. Its use is not shown here.
        /// </summary>
        public const int PlantsPerBeehive = 15;
        /// <summary>
        /// Cooldown measured in days.
        /// </summary>
        public static readonly float UpgradeCooldownDays = 1f;
        /// <summary>
        /// Egg cap and egg interval values. Their use is not shown here.
        /// </summary>
        public const int EggCapBase = 5;
        public static readonly float EggInterval = 20f;
        /// <summary>
        /// Unlock threshold for haulers.
        /// </summary>
        public const int HaulerUnlockState = 4;

        /// <summary>
        /// Troop, tick and honey values. Their use is not shown here.
        /// </summary>
        public static readonly float TroopLeashRange      = 12f;
        public static readonly float TroopAlertRange      = 25f;
        public static readonly float TroopFollowRadius    = 4f;
        public static readonly float TroopFollowSlack     = 3f;
        public static readonly float TroopShipDistance    = 5f;
        public static readonly float TroopFollowGiveUp    = 30f;
        public static readonly float TroopWitherSeconds   = 60f;
        public static readonly float TroopHomeCheckRange  = 25f;
        public static readonly float TickPrice            = 50f;
        public static readonly float TickBurstRange       = 2.5f;
        public static readonly float TickRespawnSeconds   = 30f;
        public static readonly float TickFallbackDamage   = 30f;
        /// <summary>
        /// Stage number used for ticks.
        /// </summary>
        public const int TickLateBlastStage = 3;
        public static readonly float HoneyHealing         = 40f;

        #endregion
    }

    /// <summary>
    /// Each ConfigEntry field stays null until Bind runs. Every getter below uses ?. and ?? so
    /// that, before Bind, it returns the SvermConfig default or a literal instead of throwing.
    /// </summary>
    public static class SvermConfigManagement
    {
        /// <summary>
        /// The field names CapBrood, CapSeeker and so on are the same as the SvermConfig constants.
        /// Inside this class the unqualified name means the ConfigEntry, which is why the defaults
        /// are written as SvermConfig.CapBrood and so on.
        /// </summary>
        public static ConfigEntry<bool> SpinesEnabled;
        public static ConfigEntry<float> SpineSizeSmall;
        public static ConfigEntry<float> SpineSizeFull;
        public static ConfigEntry<string> SpineBoneName;
        public static ConfigEntry<float> SpineRotationX;
        public static ConfigEntry<float> SpineRotationY;
        public static ConfigEntry<float> SpineRotationZ;
        public static ConfigEntry<float> SpineOffsetY;
        public static ConfigEntry<float> EmberGlowStrength;
        // Ravager scale rides ON TOP of the form's own authored scale
        // (how the vanilla Seeker looks) - never an absolute size.
        public static ConfigEntry<KeyboardShortcut> RavagerKey;
        /// <summary>
        /// The literal defaults for these Ravager entries are repeated in the getters below, so a
        /// change to one should be matched in the other.
        /// </summary>
        public static ConfigEntry<float> RavagerScaleMultiplier;
        public static ConfigEntry<float> RavagerYawDegrees;
        public static ConfigEntry<float> RavagerAttackOffsetValue;
        public static ConfigEntry<bool> RavagerSlamCraterValue;
        public static ConfigEntry<int> CapBrood;
        public static ConfigEntry<int> CapSeeker;
        public static ConfigEntry<int> CapSoldier;
        public static ConfigEntry<int> CapGjall;
        public static ConfigEntry<int> CapBlisterTick;
        public static ConfigEntry<int> CapFarmers;
        public static ConfigEntry<int> CapHaulers;
        public static ConfigEntry<int> CapBeehives;
        public static ConfigEntry<float> AuraRadiusValue;
        public static ConfigEntry<float> NestRadiusValue;
        public static ConfigEntry<int> NestMaxValue;
        public static ConfigEntry<float> WorkerChestRangeValue;
        public static ConfigEntry<bool> WorkerDebugValue;
        public static ConfigEntry<float> HiveScaleValue;
        public static ConfigEntry<float> EggSizeValue;
        public static ConfigEntry<float> EggHeightValue;
        public static ConfigEntry<float> DigestRateValue;
        public static ConfigEntry<float> StomachSizeValue;
        public static ConfigEntry<float> StomachHeightValue;
        public static ConfigEntry<float> MarketSizeValue;
        public static ConfigEntry<float> StageGrowthValue;
        public static ConfigEntry<float> NestVfxScaleValue;
        public static ConfigEntry<float> BeehiveVfxScaleValue;

        /// <summary>
        /// BepInEx returns an entry whose value comes from the config file when a value is stored
        /// there, and from the given default otherwise. Each entry is identified by its section and
        /// key, so renaming either leaves an existing stored value behind. The Ravager entries and
        /// the Log Rounds and Spines Enabled flags use literal defaults, and the rest use
        /// SvermConfig values.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Bound as a KeyboardShortcut, with G as the default key.
            RavagerKey = config.Bind("Sverm - Keybinds", "Ravager Strain", new KeyboardShortcut(KeyCode.G),
                "Turns into a Seeker Brute, and back. Unlocked at Yagluth.");
            // The getter falls back to 1 before Bind runs, which matches this default.
            RavagerScaleMultiplier = config.Bind("Sverm - Ravager Strain", "Scale", 1f,
                "Multiplies the Seeker Brute model's OWN authored scale. 1 means 'the full size the game " +
                "draws one, bulk and all' - the form is meant to be worn at the creature's own size, not shrunk to fit.");
            // Nest entries all use SvermConfig defaults, so the getters report the same value
            // before and after Bind unless the file overrides it.
            HiveScaleValue = config.Bind("Sverm - Nest", "Nest Scale", SvermConfig.HiveScale,
                "How big the nest is. Only affects nests placed AFTER the change - the ones already standing " +
                "keep the size they were built at, like every other building.");
            EggSizeValue = config.Bind("Sverm - Nest", "Infection Egg Size", SvermConfig.HiveEggSize,
                "How big the egg on a taken beehive is, in metres. The first pass used 0.35 and it was invisible in play.");
            EggHeightValue = config.Bind("Sverm - Nest", "Infection Egg Height", SvermConfig.HiveEggHeight,
                "How far above the beehive's own origin the egg sits, in metres. Too high and it floats clear of the roof; too low and it sinks into the mesh.");
            StomachSizeValue = config.Bind("Sverm - Nest", "Stomach Size", SvermConfig.StomachSize,
                "How big the hive at the foot of the nest is, in metres. It is the one you feed: press E on it and a whole stack goes in.");
            StomachHeightValue = config.Bind("Sverm - Nest", "Stomach Height", SvermConfig.StomachHeight,
                "How far up the trunk the stomach sits, in metres. Zero puts it on the ground.");
            StageGrowthValue = config.Bind("Sverm - Nest", "Growth At Last Stage", SvermConfig.HiveStageGrowth,
                "How big a Hive Citadel is compared to the Brood Mound it started as, with the two middle stages spread evenly between. " +
                "Applies to nests already standing, since it is worked out from the stage rather than baked in at placement.");
            NestVfxScaleValue = config.Bind("Sverm - Nest", "Nest Swarm Scale", SvermConfig.NestVfxScale,
                "How big the cloud of flies over the nest is, and the green reek it gives off while it is digesting. The reek only shows when there is something going down.");
            BeehiveVfxScaleValue = config.Bind("Sverm - Nest", "Beehive Swarm Scale", SvermConfig.BeehiveVfxScale,
                "The same two marks on a taken beehive, which wants a smaller cloud than the nest. Its gas shows when the hive is full of honey.");
            MarketSizeValue = config.Bind("Sverm - Nest", "Market Bench Size", SvermConfig.MarketSize,
                "How big the Hive Market bench is, in metres. It is a building you raise inside a hive's aura, not a part of the nest - see 'Aura Radius' under Colony Caps.");
            // 1000 biomass at the default of 5 per second takes 200 seconds.
            DigestRateValue = config.Bind("Sverm - Nest", "Digestion Rate", SvermConfig.BiomassDigestRate,
                "How much biomass moves from digestion into the hive's spendable bank each second. What you sell the hive is not spendable until it has gone down. " +
                "At the default a full stage-one tank takes a little over three minutes. Measured against the world clock, so a hive nobody is watching digests at the same speed.");
            WorkerChestRangeValue = config.Bind("Sverm - Workers", "Chest Range", SvermConfig.WorkerChestRange,
                "How far from the nest or the beehive a worker will look for a chest, in metres. Three is the design figure; widen it if your storage will not fit that close.");
            WorkerDebugValue = config.Bind("Sverm - Workers", "Log Rounds", false,
                "Writes a line to the log when a worker finishes a round and found nothing to do. Off by default because a worker works every few seconds and would bury the log.");
            // Each cap's default comes from the SvermConfig constant of the same name.
            CapBrood = config.Bind("Sverm - Colony Caps", "Brood", SvermConfig.CapBrood,
                "How many Seeker Brood the colony can keep alive at once.");
            CapSeeker = config.Bind("Sverm - Colony Caps", "Seeker", SvermConfig.CapSeeker,
                "How many Seekers the colony can keep alive at once.");
            CapSoldier = config.Bind("Sverm - Colony Caps", "Soldier", SvermConfig.CapSoldier,
                "How many Seeker Soldiers the colony can keep alive at once.");
            CapGjall = config.Bind("Sverm - Colony Caps", "Gjall", SvermConfig.CapGjall,
                "How many Gjall the colony can keep alive at once.");
            CapBlisterTick = config.Bind("Sverm - Colony Caps", "Blister Ticks", SvermConfig.CapBlisterTick,
                "How many bomb ticks the colony can keep alive at once. They respawn for free, so this number is also how many explosions are in the air at any moment.");
            CapFarmers = config.Bind("Sverm - Colony Caps", "Worker - Farmers", SvermConfig.CapFarmers,
                "Seeker Workers produced by infected beehives, the ones that plant and harvest. Separate pool from the haulers.");
            CapHaulers = config.Bind("Sverm - Colony Caps", "Worker - Haulers", SvermConfig.CapHaulers,
                "Seeker Workers produced by the nest after Bonemass, the ones that carry food from nearby chests into the hive. Separate pool from the farmers.");
            // This is the one cap whose default is not a Cap* constant. It uses
            // HiveAuraBeehiveMax.
            CapBeehives = config.Bind("Sverm - Colony Caps", "Beehives per Aura", SvermConfig.HiveAuraBeehiveMax,
                "How many beehives one nest will take over. Every taken hive ends up producing a worker, so this is the number that really decides " +
                "how busy a base gets. Hives past the cap are left alone and stay the player's; 0 stops the takeover entirely. " +
                "Lowering it never hands a hive BACK - what is already the colony's stays taken.");
            // A value of 0.01 or below is stored as-is, but the AuraRadius getter reports the
            // default of 10 in that case.
            AuraRadiusValue = config.Bind("Sverm - Colony Caps", "Aura Radius", SvermConfig.HiveAuraRadius,
                "Metres around a nest that count as its aura. It is one circle doing three jobs: which beehives get taken over, how far a Hive Market may " +
                "stand from its nest, and how far a market looks to find one. Takes effect immediately - beehives that fall outside a shrunk aura simply " +
                "stop being swept, but a market already built stays where it is.");
            // The minimum of 1 is applied by the NestMax getter, not here. A 0 in the file stays 0
            // in the entry, and the getter reports 1.
            NestMaxValue = config.Bind("Sverm - Colony Caps", "Nests per Radius", SvermConfig.HiveDensityMax,
                "How many Brood Mounds may stand within 'Nest Spacing Radius' of each other. The default pair, over the default radius, is two nests per square mile. " +
                "Minimum 1 - for practical purposes 'no limit' is a large number here, not zero. Only checked when a nest is PLACED: lowering it leaves nests already standing where they are.");
            // As with Aura Radius, the NestRadius getter replaces a value of 0.01 or below with
            // 908.
            NestRadiusValue = config.Bind("Sverm - Colony Caps", "Nest Spacing Radius", SvermConfig.HiveDensityRadius,
                "Metres over which 'Nests per Radius' is counted. 908 m is not an arbitrary figure: it is the radius of a circle with the area of one square mile, " +
                "which is how the rule was written down. Counted over ZDOs rather than loaded objects, so a nest on the far side of the world still counts.");
            // The getter falls back to 0 before Bind runs, which matches this default.
            RavagerYawDegrees = config.Bind("Sverm - Ravager Strain", "Yaw", 0f,
                "Turns the model on the vertical axis, in degrees. 0 is correct for the Seeker Brute; try 180 " +
                "(or 90 / -90) if a future model swap ends up facing the wrong way.");
            // The getter falls back to 1.5 before Bind runs, which matches this default.
            RavagerAttackOffsetValue = config.Bind("Sverm - Ravager Strain", "Attack Reach Offset", 1.5f,
                "How far forward of the player, in metres, the Brute's attacks are measured from. Raise it if a swing visibly connects short of the model's mouth/claws; lower it if it connects well past them.");
            // The getter falls back to true before Bind runs, which matches this default.
            RavagerSlamCraterValue = config.Bind("Sverm - Ravager Strain", "Ground Slam Crater", true,
                "The middle-click slam digs into the ground where it lands, like a pickaxe blow. Never inside a ward you have no access to.");
            // The default is SvermConfig.EmberGlowStrength, which is 1/16.
            EmberGlowStrength = config.Bind("Sverm - Emberform", "Glow Strength", SvermConfig.EmberGlowStrength,
                "How hot the chitin burns at Fader. This multiplies an HDR colour and it is applied to the chest, the legs and the helmet at once, so it goes a very long way. " +
                "Settled in game at 0.0625 after 1.0 blinded and 0.25 was still too bright. Above the bloom threshold more brightness buys a bigger white area and less red, so tune downward.");
            // The Spines getter also falls back to false before Bind runs.
            SpinesEnabled = config.Bind("Sverm - Dorsal Spines", "Enabled", false,
                "Shows the dorsal spines from Moder on. Off by default: the crest is not placed right yet and pokes out through armour. Turning it off removes it at once.");
            SpineSizeSmall = config.Bind("Sverm - Dorsal Spines", "Size Vestigial", SvermConfig.SpineSizeSmall,
                "How tall the dorsal spines stand, in metres, from Moder to the Queen.");
            SpineSizeFull = config.Bind("Sverm - Dorsal Spines", "Size Full", SvermConfig.SpineSizeFull,
                "How tall they stand from the Queen on.");
            // Blank text is not rewritten into the entry. The Bone getter substitutes Spine2 when
            // the stored text is empty or whitespace.
            SpineBoneName = config.Bind("Sverm - Dorsal Spines", "Bone", SvermConfig.SpineBoneName,
                "Which bone the spines ride. This bone and no other - there is no fallback, so a name that is not in the rig means no crest at all. Leave it blank to use Spine2.");
            // Spine3 was the old bone name; a config still holding it is
            // moved to Spine2.
            if (string.Equals(SpineBoneName.Value?.Trim(), "Spine3", StringComparison.OrdinalIgnoreCase))
                SpineBoneName.Value = SvermConfig.SpineBoneName;
            // The three rotation entries are read together by SpineRotation.
            SpineRotationX = config.Bind("Sverm - Dorsal Spines", "Rotation X", SvermConfig.SpineRotationX,
                "Pitch of the spines, in degrees.");
            SpineRotationY = config.Bind("Sverm - Dorsal Spines", "Rotation Y", SvermConfig.SpineRotationY,
                "Yaw of the spines, in degrees.");
            SpineRotationZ = config.Bind("Sverm - Dorsal Spines", "Rotation Z", SvermConfig.SpineRotationZ,
                "Roll of the spines, in degrees.");
            // Positive values move the crest along the bone's up axis.
            SpineOffsetY = config.Bind("Sverm - Dorsal Spines", "Offset Y", SvermConfig.SpineOffsetY,
                "Extra nudge along the mount bone's own up axis, in metres, on top of the automatic centring. Positive moves the crest toward the head, negative toward the tail.");
        }

        /// <summary>
        /// Each axis falls back to its own default on its own. Before Bind the result is
        /// Quaternion.Euler(0, -90, 90). Unity applies Euler angles in Z, X, Y order, so the roll
        /// and yaw here combine in that order.
        /// </summary>
        public static Quaternion SpineRotation()
        {
            // Reading Value through ?. turns it into a nullable float, which lets ?? supply the
            // default.
            float x = SpineRotationX?.Value ?? SvermConfig.SpineRotationX;
            float y = SpineRotationY?.Value ?? SvermConfig.SpineRotationY;
            float z = SpineRotationZ?.Value ?? SvermConfig.SpineRotationZ;
            return Quaternion.Euler(x, y, z);
        }

        /// <summary>
        /// One-line getters follow the same rule as SpineRotation: the entry's value if bound,
        /// otherwise the SvermConfig default.
        /// </summary>
        public static float SpineOffset => SpineOffsetY?.Value ?? SvermConfig.SpineOffsetY;
        public static float EmberStrength => EmberGlowStrength?.Value ?? SvermConfig.EmberGlowStrength;
        // The caps are read from here, not from the consts above.
        public static int Brood => CapBrood?.Value ?? SvermConfig.CapBrood;
        /// <summary>
        /// Each cap getter reads its own ConfigEntry. A value of 0 or a negative value is returned
        /// as-is, with no clamp.
        /// </summary>
        public static int Seeker => CapSeeker?.Value ?? SvermConfig.CapSeeker;
        public static int Soldier => CapSoldier?.Value ?? SvermConfig.CapSoldier;
        public static int Gjall => CapGjall?.Value ?? SvermConfig.CapGjall;
        public static int BlisterTick => CapBlisterTick?.Value ?? SvermConfig.CapBlisterTick;
        public static int Farmers => CapFarmers?.Value ?? SvermConfig.CapFarmers;
        public static int Haulers => CapHaulers?.Value ?? SvermConfig.CapHaulers;
        /// <summary>
        /// The fallback is HiveAuraBeehiveMax, which mirrors the default used when binding Beehives
        /// per Aura.
        /// </summary>
        public static int Beehives => CapBeehives?.Value ?? SvermConfig.HiveAuraBeehiveMax;
        /// <summary>
        /// Values of 0.01 or below are treated as unusable. For example, a setting of 0 or -5 gives
        /// 10, and 0.5 gives 0.5.
        /// </summary>
        public static float AuraRadius
        {
            // The 0.01 cut-off also catches values that are effectively 0 after float rounding.
            get { float v = AuraRadiusValue?.Value ?? SvermConfig.HiveAuraRadius; return v > 0.01f ? v : SvermConfig.HiveAuraRadius; }
        }
        /// <summary>
        /// Same rule as AuraRadius. A setting of 0 gives 908.
        /// </summary>
        public static float NestRadius
        {
            get { float v = NestRadiusValue?.Value ?? SvermConfig.HiveDensityRadius; return v > 0.01f ? v : SvermConfig.HiveDensityRadius; }
        }
        /// <summary>
        /// A setting of 0 or -3 gives 1, and 5 gives 5. The setting's own description presents a
        /// large number, not zero, as the way to effectively remove the limit.
        /// </summary>
        public static int NestMax
        {
            get { int v = NestMaxValue?.Value ?? SvermConfig.HiveDensityMax; return v < 1 ? 1 : v; }
        }
        /// <summary>
        /// Worker and nest getters that pass values through with no clamping.
        /// </summary>
        public static float ChestRange => WorkerChestRangeValue?.Value ?? SvermConfig.WorkerChestRange;
        /// <summary>
        /// Reports false until Bind runs.
        /// </summary>
        public static bool WorkerDebug => WorkerDebugValue?.Value ?? false;
        public static float HiveScale => HiveScaleValue?.Value ?? SvermConfig.HiveScale;
        public static float EggSize => EggSizeValue?.Value ?? SvermConfig.HiveEggSize;
        public static float EggHeight => EggHeightValue?.Value ?? SvermConfig.HiveEggHeight;
        public static float DigestRate => DigestRateValue?.Value ?? SvermConfig.BiomassDigestRate;
        public static float StomachSize => StomachSizeValue?.Value ?? SvermConfig.StomachSize;
        public static float StomachHeight => StomachHeightValue?.Value ?? SvermConfig.StomachHeight;
        public static float MarketSize => MarketSizeValue?.Value ?? SvermConfig.MarketSize;
        public static float StageGrowth => StageGrowthValue?.Value ?? SvermConfig.HiveStageGrowth;
        public static float NestVfxScale => NestVfxScaleValue?.Value ?? SvermConfig.NestVfxScale;
        public static float BeehiveVfxScale => BeehiveVfxScaleValue?.Value ?? SvermConfig.BeehiveVfxScale;
        /// <summary>
        /// These literal fallbacks match the defaults given to the Ravager entries in Bind.
        /// </summary>
        public static float RavagerScale => RavagerScaleMultiplier?.Value ?? 1f;
        public static float RavagerYaw => RavagerYawDegrees?.Value ?? 0f;
        public static float RavagerAttackOffset => RavagerAttackOffsetValue?.Value ?? 1.5f;
        public static bool RavagerSlamCrater => RavagerSlamCraterValue?.Value ?? true;

        /// <summary>
        /// Reports false until Bind runs, and also when the entry is off.
        /// </summary>
        public static bool Spines => SpinesEnabled?.Value ?? false;
        /// <summary>
        /// Spine heights are passed through with no clamping.
        /// </summary>
        public static float SizeSmall => SpineSizeSmall?.Value ?? SvermConfig.SpineSizeSmall;
        public static float SizeFull  => SpineSizeFull?.Value ?? SvermConfig.SpineSizeFull;
        /// <summary>
        /// Empty or whitespace text gives Spine2. Any other text is returned as written, including
        /// surrounding spaces. The Spine3 migration in Bind trims only for its own comparison.
        /// </summary>
        public static string Bone     => string.IsNullOrWhiteSpace(SpineBoneName?.Value) ? SvermConfig.SpineBoneName : SpineBoneName.Value;
    }
}

/*
 * Holds the fixed tuning values for the Trenta race and forwards its adjustable ones to
 * TrentaConfigManagement entries. Constants cover prefab and bone names, colors, tier thresholds
 * and recipe amounts. The expression-bodied properties read each entry's Value on every access, so
 * an edit made at runtime applies on the next read. Any read before TrentaConfigManagement.Bind
 * has assigned the entries dereferences a null field. The awakened seed food table is turned into
 * a lookup keyed by raw prefab name during static initialization, and FindVanillaBeehive resolves
 * a Beehive component from the Jotunn prefab cache.
 */
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim;

public static class TrentaConfig
{
    public const string RaceId = "Trenta";
    public const string StatsSE = "SE_TrentaStats";
    public const string StateZdoKey = "RacesOfValheim_TrentaState";
    public const string CompendiumTitle = "Trenta Secrets";
    
    public static readonly float VisualScale = 1f;
    public static readonly Color SkinColor = new Color(0.55f, 0.85f, 0.35f, 1f);
    public static readonly Color HairColor = new Color(0.06f, 0.28f, 0.08f, 1f);
    
    public const string CrownTrophyPrefabName = "TrophyGreydwarfShaman";
    public const string PlayerHeadBoneName = "Head";
    public static readonly Vector3 CrownOffsetPosition = new Vector3(0.0005f, 0.0008f, 0f);
    public static readonly Vector3 CrownOffsetRotation = new Vector3(-90f, 0f, 90f);
    public static readonly float CrownScale = 0.007f;
    
    // Photosynthesis. Config-managed (TrentaConfigManagement) so the in-game menu edits
    // these directly. Velocity epsilon stays const.
    public const float PhotosynthesisVelocityEpsilon = 0.01f;
    
    /// <summary>
    /// Nothing is cached here: each property reads the entry's Value at call time. Calling one
    /// before TrentaConfigManagement.Bind has run throws NullReferenceException, because the
    /// ConfigEntry field is still null.
    /// </summary>
    public static float PhotosynthesisStillnessSeconds => TrentaConfigManagement.PhotosynthesisStillnessSeconds.Value;
    public static int PhotosynthesisHealSeconds => TrentaConfigManagement.PhotosynthesisHealSeconds.Value;
    public static float PhotosynthesisHealPercentPerSecond => TrentaConfigManagement.PhotosynthesisHealPercentPerSecond.Value;
    public static float PhotosynthesisRestBaseMinutes => TrentaConfigManagement.PhotosynthesisRestBaseMinutes.Value;
    public static float PhotosynthesisRestMinutesPerBoss => TrentaConfigManagement.PhotosynthesisRestMinutesPerBoss.Value;
    
    /// <summary>
    /// Nine slots read through Lookup. Lookup clamps the state into 1..8, so slot 0 is never
    /// returned by that path. Only the array reference is readonly; its contents can still be
    /// written.
    /// </summary>
    public static readonly float[] HealthBonusByState = new float[9];
    
    // Purple Rain (tier 3).
    public const int PurpleRainUnlockState = 3;
    public const string PurpleRainCdSE = "SE_TrentaPurpleRainCooldown";
    public const string PurpleRainVfxSourcePrefab = "Greydwarf_Shaman";
    public static readonly Color PurpleRainVfxColor = new Color(0.55f, 0.1f, 0.85f, 1f);
    
    public static float PurpleRainCooldown => TrentaConfigManagement.PurpleRainCooldown.Value;
    public static float PurpleRainRadius => TrentaConfigManagement.PurpleRainRadius.Value;
    public static float PurpleRainHealAmount => TrentaConfigManagement.PurpleRainHealAmount.Value;
    public static float PurpleRainPoisonDamage => TrentaConfigManagement.PurpleRainPoisonDamage.Value;
    /// <summary>
    /// Returns the configured flat heal. The player argument does not affect the result, so every
    /// caller gets the same value; PurpleRainPoisonFor below works the same way.
    /// </summary>
    public static float PurpleRainHealFor(Player player) => PurpleRainHealAmount;
    public static float PurpleRainPoisonFor(Player player) => PurpleRainPoisonDamage;
    public static float LastStandMaxArmorBonus => TrentaConfigManagement.LastStandMaxArmorBonus.Value;
    public static float ThornsReflectPercent => TrentaConfigManagement.ThornsReflectPercent.Value;
    
    /// <summary>
    /// Read beside the unlock constants, the values order as Eikthyr 2, then the tier 3 unlocks,
    /// then 4 and 5 here, followed by the unlocks at 6, 7 and 8.
    /// </summary>
    public const int BonemassDefeatedState = 4;
    public const int ModerDefeatedState = 5;
    
    // Root of the Elder. Config-managed so server admins can rebalance it without a rebuild.
    public const string ElderRootPieceName = "TrentaElderRoot";
    public const string ElderRootDisplayName = "$rov_piece_trenta_elderroot_name";
    /// <summary>
    /// Same number as PurpleRainUnlockState but a separate constant, so changing one threshold does
    /// not move the other.
    /// </summary>
    public const int ElderRootUnlockState = 3;
    public const string ElderRootRecipeGuck = "Guck";
    public const int ElderRootRecipeGuckAmount = 5;
    public const string ElderRootRecipeFineWood = "FineWood";
    public const int ElderRootRecipeFineWoodAmount = 10;
    public const string ElderRootModelSourcePrefab = "TentaRoot";
    
    public const string CreatureVisualChildName = "Visual";
    public const float ElderRootModelSize = 2.7f;
    /// <summary>
    /// With the default 300 health and 0.02 per second, self-healing restores 6 health per second
    /// once the delay has passed.
    /// </summary>
    public static float ElderRootHealth => TrentaConfigManagement.ElderRootHealth.Value;
    public static float ElderRootSelfHealDelay => TrentaConfigManagement.ElderRootSelfHealDelay.Value;
    public static float ElderRootSelfHealPercentPerSecond => TrentaConfigManagement.ElderRootSelfHealPercentPerSecond.Value;
    public static float ElderRootRepairRadius => TrentaConfigManagement.ElderRootRepairRadius.Value;
    public static float ElderRootRepairInterval => TrentaConfigManagement.ElderRootRepairInterval.Value;
    
    // Homecoming Portal (tier 6). Config-managed.
    public const int PortalUnlockState = 6;
    public const string PortalVfxSourcePrefab = "portal_wood";
    public const string PortalCdSE = "SE_TrentaPortalCooldown";
    public static readonly Color PortalVfxColor = new Color(0.55f, 0.1f, 0.85f, 1f);
    public static float PortalCooldown => TrentaConfigManagement.PortalCooldown.Value;
    public static float PortalLifetime => TrentaConfigManagement.PortalLifetime.Value;
    public static float PortalSpawnDistance => TrentaConfigManagement.PortalSpawnDistance.Value;
    
    // Hornet's Nest (tier 7).
    public const int HornetsNestUnlockState = 7;
    public const string HornetsNestFliesSourcePrefab = "Draugr";
    
    /// <summary>
    /// Membership uses the default string comparer, so names must match exactly, including case.
    /// MushroomMagecap and MushroomJotunPuffs also appear as raw names in AwakenedSeedFoods.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> VeganFoodPrefabNames = new System.Collections.Generic.HashSet<string> {
        "Raspberry", "Mushroom", "Blueberries", "MushroomYellow", "Carrot", "QueensJam",
        "CarrotSoup", "Onion", "OnionSoup", "Cloudberry", "Bread", "MushroomMagecap",
        "MushroomJotunPuffs", "Salad", "MushroomSmokePuff", "Fiddleheadfern", "Vineberry",
        "ScorchingMedley", "SizzlingBerryBroth", "SparklingShroomshake", "MarinatedGreens"
    };
    public static float HornetsNestDamagePerTick => TrentaConfigManagement.HornetsNestDamagePerTick.Value;
    public static float HornetsNestTickInterval => TrentaConfigManagement.HornetsNestTickInterval.Value;
    public static float HornetsNestEngageRadius => TrentaConfigManagement.HornetsNestEngageRadius.Value;
    public static float HornetsNestFollowSpeed => TrentaConfigManagement.HornetsNestFollowSpeed.Value;
    public static float HornetsNestOrbitRadius => TrentaConfigManagement.HornetsNestOrbitRadius.Value;
    public static float HornetsNestAttackHeight => TrentaConfigManagement.HornetsNestAttackHeight.Value;
    
    // Muspell (tier 8).
    public const int MuspellUnlockState = 8;
    public const string MuspellFormPrefab = "gd_king";
    public const string MuspellSpikeProjectilePrefab = "gdking_root_projectile";
    public const string MuspellStompTrigger = "stomp";
    public const int MuspellStompTriggerVariants = 2;
    public const string MuspellSpikeTrigger = "shoot";
    public const string MuspellRootSummonTrigger = "spawn";
    public const float MuspellPurpleRainCooldown = 10f;
    
    public static float MuspellScale => TrentaConfigManagement.MuspellScale.Value;
    public static float MuspellStompDamage => TrentaConfigManagement.MuspellStompDamage.Value;
    public static float MuspellStompRadius => TrentaConfigManagement.MuspellStompRadius.Value;
    public static float MuspellSpikeDamage => TrentaConfigManagement.MuspellSpikeDamage.Value;
    public static float MuspellSpikeVelocity => TrentaConfigManagement.MuspellSpikeVelocity.Value;
    
    public const int EikthyrDefeatedState = 2;
    /// <summary>
    /// Its bound entry accepts 1 to 5, so the value read here is never below 1.
    /// </summary>
    public static float FoodDurationMultiplier => TrentaConfigManagement.FoodDurationMultiplier.Value;

    /// <summary>
    /// Copies AwakenedSeedFoods into a dictionary keyed by RawPrefabName. It runs from the static
    /// initializer of AwakenedSeedFoodByRawPrefab, so the array must already be initialized when it
    /// runs.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, AwakenedSeedFood> BuildAwakenedSeedFoodLookup()
    {
        var lookup = new System.Collections.Generic.Dictionary<string, AwakenedSeedFood>();
        foreach (var seedFood in AwakenedSeedFoods)
        {
            // Uses indexer assignment rather than Add, so a repeated raw name overwrites the
            // earlier row instead of throwing; the last row with that name wins.
            lookup[seedFood.RawPrefabName] = seedFood;
        }
        return lookup;
    }

    /// <summary>
    /// Joined with RawPrefabName by AwakenedPrefabName; for example, "Acorn" becomes
    /// "TrentaAwakened_Acorn".
    /// </summary>
    public const string AwakenedSeedPrefabPrefix = "TrentaAwakened_";

    // Composter
    public const string ComposterPieceName = "TrentaComposter";
    public const string ComposterDisplayName = "$rov_piece_trenta_composter_name";
    public const string FertilizerName = "Fertilizer";
    public const string FertilizerDisplayName = "$rov_item_trenta_fertilizer_name";
    public const string RotSeedName = "RotSeed";
    public const string RotSeedDisplayName = "$rov_item_trenta_rotseed_name";
    public const int RotSeedPrice = 500;
    public const float ComposterScale = 0.85f;
    public const float ComposterCapacity = 100f;
    public const float ComposterCompostSeconds = 2400f;                  // 40 minutes
    public const int ComposterYield = 20;                               // fertilizer per completed pile
    public const string ComposterVfxSourcePrefab = "Draugr";
    public static readonly Vector3 ComposterVfxLocalPosition = new Vector3(0f, 1f, 0f);
    public static readonly Color FertilizerTint = new Color(0.18f, 0.13f, 0.09f, 1f);
    public static readonly Color RotSeedTint = new Color(0.16f, 0.12f, 0.08f, 1f);
    public const string FertilizerIconSource = "Guck";
    
    // Heartwood Grove
    public const string GroveSeedName = "HeartwoodSeed";
    public const string GroveSeedDisplayName = "$rov_item_trenta_heartwoodseed_name";
    public const string GroveSaplingPieceName = "TrentaHeartwoodSapling";
    public const string GroveSaplingDisplayName = "$rov_piece_trenta_heartwoodsapling_name";
    public const string GrovePieceName = "TrentaHeartwoodGrove";
    public const string GroveDisplayName = "$rov_piece_trenta_heartwoodgrove_name";
    /// <summary>
    /// Const expression over ComposterYield: one seed costs 20 fertilizer, exactly one completed
    /// pile. It follows ComposterYield when that constant changes, as GroveFertilizerCapacity does.
    /// </summary>
    public const int GroveSeedFertilizerCost = TrentaConfig.ComposterYield;
    /// <summary>
    /// Derived from ComposterCompostSeconds, so changing the compost time also rescales grove
    /// growth: 2400 × 3 = 7200 seconds.
    /// </summary>
    public const float GroveGrowSeconds = TrentaConfig.ComposterCompostSeconds * 3f;   // 120 minutes
    public const float GroveRadius = 8f;
    public const float GroveFertilizeInterval = 60f;
    public const int GroveFertilizerCapacity = TrentaConfig.ComposterYield;
    public const int GroveHoneyCapacityFactor = 5;
    public const string GroveModelPrefab = "YggaShoot_small1";
    public const float GroveModelScale = 1f;
    public const string GroveSaplingSourcePrefab = "Beech_Sapling";
    public const float GroveStingRadius = 8f;
    public const int GroveMaxInRange = 10;
    public const float GroveDensityAreaKm2 = 1.6f;

    /// <summary>
    /// Returns 0 for a null or empty table instead of throwing. Otherwise the state is clamped into
    /// 1..Length-1, so index 0 is skipped. With the nine-slot HealthBonusByState, state 0 reads
    /// slot 1, state 4 reads slot 4 and state 12 reads slot 8.
    /// </summary>
    public static float Lookup(float[] table, int state) =>
        table == null || table.Length == 0 ? 0f : table[Mathf.Clamp(state, 1, table.Length - 1)];

    /// <summary>
    /// A value type, so the dictionary and the array hand out copies; editing a retrieved value
    /// does not change the stored row.
    /// </summary>
    public struct AwakenedSeedFood
    {
        public string RawPrefabName;
        public float Health;
        public float Stamina;
        public float Eitr;
        public float Duration;
        public float Healing;
        
        public string AwakenedPrefabName => AwakenedSeedPrefabPrefix + RawPrefabName;
    }

    /// <summary>
    /// Twelve rows, each with a unique raw name. This declaration must stay above
    /// AwakenedSeedFoodByRawPrefab.
    /// </summary>
    public static readonly AwakenedSeedFood[] AwakenedSeedFoods = new AwakenedSeedFood[] {
        new AwakenedSeedFood { RawPrefabName = "BeechSeeds", Health = 35f, Stamina = 12f, Eitr = 0f, Duration = 1200f, Healing = 2f },
        new AwakenedSeedFood { RawPrefabName = "Acorn", Health = 35f, Stamina = 12f, Eitr = 0f, Duration = 1200f, Healing = 2f },
        new AwakenedSeedFood { RawPrefabName = "CarrotSeeds", Health = 45f, Stamina = 15f, Eitr = 0f, Duration = 1500f, Healing = 3f },
        new AwakenedSeedFood { RawPrefabName = "PineCone", Health = 45f, Stamina = 15f, Eitr = 0f, Duration = 1500f, Healing = 3f },
        new AwakenedSeedFood { RawPrefabName = "FirCone", Health = 65f, Stamina = 21f, Eitr = 0f, Duration = 1500f, Healing = 3f },
        new AwakenedSeedFood { RawPrefabName = "TurnipSeeds", Health = 80f, Stamina = 26f, Eitr = 0f, Duration = 1800f, Healing = 4f },
        new AwakenedSeedFood { RawPrefabName = "OnionSeeds", Health = 65f, Stamina = 21f, Eitr = 0f, Duration = 1500f, Healing = 3f },
        new AwakenedSeedFood { RawPrefabName = "Barley", Health = 75f, Stamina = 24f, Eitr = 0f, Duration = 1800f, Healing = 4f },
        new AwakenedSeedFood { RawPrefabName = "BirchSeeds", Health = 75f, Stamina = 24f, Eitr = 0f, Duration = 1800f, Healing = 4f },
        new AwakenedSeedFood { RawPrefabName = "MushroomMagecap", Health = 28f, Stamina = 14f, Eitr = 85f, Duration = 1800f, Healing = 3f },
        new AwakenedSeedFood { RawPrefabName = "MushroomJotunPuffs", Health = 28f, Stamina = 14f, Eitr = 85f, Duration = 1800f, Healing = 3f },
        new AwakenedSeedFood { RawPrefabName = "VineberrySeeds", Health = 32f, Stamina = 16f, Eitr = 95f, Duration = 1800f, Healing = 4f }
    };

    /// <summary>
    /// Static field initializers run in textual order. Because AwakenedSeedFoods is declared above,
    /// it is filled before this builder iterates it; moved above the array, the builder would find
    /// a null array and throw.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, AwakenedSeedFood> AwakenedSeedFoodByRawPrefab = BuildAwakenedSeedFoodLookup();

    /// <summary>
    /// Tried in this order, so a Beehive found on "piece_beehive" wins over one on "Beehive".
    /// </summary>
    public static readonly string[] BeehiveSourcePrefabs = new[] {
        "piece_beehive",
        "Beehive"
    };

    /// <summary>
    /// Returns the Beehive from the first cached prefab in BeehiveSourcePrefabs that has one, and
    /// logs which name matched. A name with no prefab or no Beehive component is passed over. If
    /// none match, it logs a warning listing every name and returns null, which callers must
    /// handle.
    /// </summary>
    public static Beehive FindVanillaBeehive()
    {
        foreach (var sourcePrefab in BeehiveSourcePrefabs)
        {
            var go = PrefabManager.Cache.GetPrefab<GameObject>(sourcePrefab);
            var beehive = go != null ? go.GetComponent<Beehive>() : null;
            if (beehive != null)
            {
                Jotunn.Logger.LogInfo($"[Trenta] Vanilla beehive resolved from '{sourcePrefab}'.");
                return beehive;
            }
        }

        Jotunn.Logger.LogWarning($"[Trenta] No vanilla beehive found under any of: {string.Join(", ", BeehiveSourcePrefabs)}");
        return null;
    }
}

/*
 * Holds the Dvergar race's fixed identifiers, progression thresholds, body and eye tuning,
 * per-state tables and weapon affinities. Values that may change while playing are exposed as
 * properties that read the matching config entry on each access. Tables indexed by progression
 * state go through Lookup, which clamps the state into the table so any state yields an entry.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Constants and tuning for the Dvergar race. Values someone might turn after
/// the first run are bound in <see cref="DvergarConfigManagement"/>.
/// </summary>
public static class DvergarConfig
{
    /// <summary>
    /// Identifier strings for the race and its status effects; the two Cd names belong to the two
    /// abilities' cooldown effects.
    /// </summary>
    public const string RaceId = "Dvergar";
    public const string StatsSE = "SE_DvergarStats";
    public const string OverchargeSE = "SE_DvergarOvercharge";
    public const string RunicPingCdSE = "SE_DvergarRunicPingCooldown";
    public const string OverchargeCdSE = "SE_DvergarOverchargeCooldown";

    /// <summary>ZDO key holding the race's progression state.</summary>
    public const string StateZdoKey = "RacesOfValheim_DvergarState";

    /// <summary>State of the first star.</summary>
    public const int OneStarState = 4;

    /// <summary>State of the second star.</summary>
    public const int TwoStarState = 8;

    /// <summary>Colour bounds the two star materials are held to.</summary>
    public const float StarMinSaturation = 0.25f;
    /// <summary>
    /// Together with StarMinSaturation these are limits in the 0–1 range: value is held between 0.2
    /// and 0.85, and saturation has a floor only.
    /// </summary>
    public const float StarMinValue = 0.2f;
    public const float StarMaxValue = 0.85f;

    /// <summary>Vanilla Dverger prefab whose body is reused.</summary>
    public const string DvergerPrefabName = "Dverger";

    /// <summary>Name of the Dverger's mesh object.</summary>
    public const string DvergerVisualName = "Visual";

    /// <summary>Bone the hood is pinned to.</summary>
    public const string HoodBoneName = "hat1";

    /// <summary>Topmost body bone.</summary>
    public const string BodyRootBoneName = "Root";

    /// <summary>The player's own head bone.</summary>
    public const string PlayerHeadBoneName = "Head";

    /// <summary>State from which the mining affinity applies.</summary>
    public const int MiningAffinityState = 2;

    /// <summary>State from which Runic Ping can be cast.</summary>
    public const int RunicPingState = 6;

    /// <summary>State from which Runic Overcharge can be cast.</summary>
    public const int RunicOverchargeState = 8;

    // Config-file accessors: the values read every frame or at fire time go
    // through these, so an edit to the .cfg lands without a rebuild. Defaults
    // and docs live on the matching config entry.
    public static float MinMaxHealth => DvergarConfigManagement.MinMaxHealth.Value;
    /// <summary>
    /// Each access reads .Value afresh, so DvergarConfigManagement.Bind must run before any of
    /// these are used; until then the entries are null and reading throws.
    /// </summary>
    public static float ElementalDamagePerState => DvergarConfigManagement.ElementalDamagePerState.Value;
    public static float MiningDamageMultiplier => DvergarConfigManagement.MiningDamageMultiplier.Value;
    public static float MiningStaminaPercent => DvergarConfigManagement.MiningStaminaPercent.Value;
    public static float MiningExtraDropChance => DvergarConfigManagement.MiningExtraDropChance.Value;
    public static float RunicPingEitrCost => DvergarConfigManagement.RunicPingEitrCost.Value;
    public static float RunicPingRadius => DvergarConfigManagement.RunicPingRadius.Value;
    public static float RunicPingDuration => DvergarConfigManagement.RunicPingDuration.Value;
    public static float RunicPingCooldown => DvergarConfigManagement.RunicPingCooldown.Value;
    public static float RunicPingLightRange => DvergarConfigManagement.RunicPingLightRange.Value;
    public static float RunicPingLightIntensity => DvergarConfigManagement.RunicPingLightIntensity.Value;
    /// <summary>
    /// The three Overcharge values work together: the cost to load a charge, how long it is held,
    /// and how much it multiplies the discharging blow; the cooldown is separate.
    /// </summary>
    public static float RunicOverchargeEitrCost => DvergarConfigManagement.RunicOverchargeEitrCost.Value;
    public static float RunicOverchargeMultiplier => DvergarConfigManagement.RunicOverchargeMultiplier.Value;
    public static float RunicOverchargeWindow => DvergarConfigManagement.RunicOverchargeWindow.Value;
    public static float RunicOverchargeCooldown => DvergarConfigManagement.RunicOverchargeCooldown.Value;

    /// <summary>
    /// Reads a per-state table with the state clamped to 1..Length−1. With the nine-entry health
    /// table, state 5 gives 15, state 12 is clamped to 8 and gives 20, and state 0 or below reads
    /// index 1 and gives 10, so index 0 is never read.
    /// </summary>
    public static float Lookup(float[] table, int state)
    {
        // A missing or empty table gives 0, so the caller gets no bonus and no malus.
        if (table == null || table.Length == 0)
        {
            return 0f;
        }

        // States past the end of the table use its last entry.
        return table[Mathf.Clamp(state, 1, table.Length - 1)];
    }

    public static readonly float VisualScale = 0.78f;

    /// <summary>Bluish skin, pale hair.</summary>
    public static readonly Color SkinColor = new Color(0.42f, 0.52f, 0.68f, 1f);
    /// <summary>
    /// Channels are 0–1 with full alpha. Hair is near-white with blue highest at 0.92, while the
    /// skin leans blue at 0.68 against 0.42 red.
    /// </summary>
    public static readonly Color HairColor = new Color(0.85f, 0.87f, 0.92f, 1f);

    /// <summary>Darker skin tone used at the second star.</summary>
    public static readonly Color TwoStarSkinColor = new Color(0.34f, 0.37f, 0.44f, 1f);

    // Eye placement in the Visual object's local space.
    public static readonly float EyeSeparation = 0.032f;
    public static readonly float EyeForward = 0.085f;
    public static readonly float EyeHeight = 0.181f;
    public static readonly float EyeSize = 0.036f;

    public static readonly float EyeGlowStrength = 0.3f;

    /// <summary>
    /// With EyeSize 0.036, this multiplier gives 0.0306 for the left eye.
    /// </summary>
    public static readonly float LeftEyeSizeMultiplier = 0.85f;

    /// <summary>HDR eye colour.</summary>
    public static readonly Color BaseEyeColor = new Color(0f, 2.2f, 1.8f, 1f);

    /// <summary>Extra offset applied to the hood.</summary>
    public static readonly Vector3 HoodOffsetPosition = Vector3.zero;
    /// <summary>
    /// Zero offsets and HoodExtraScale of 1 leave the pinned hood as it is until these are edited.
    /// </summary>
    public static readonly Vector3 HoodOffsetRotation = Vector3.zero;

    public static readonly float HoodExtraScale = 1f;

    /// <summary>
    /// Health taken off the Dvergar's maximum per progression state, indexed
    /// 1..8 (index 0 unused).
    /// </summary>
    public static readonly float[] HealthMalusByState = { 0f, 10f, 10f, 10f, 13f, 15f, 17.5f, 20f, 20f };

    /// <summary>Element added to every blow the player lands.</summary>
    public static readonly HitData.DamageType ElementalDamageType = HitData.DamageType.Lightning;

    /// <summary>
    /// One favoured-weapon bonus. As a struct it is copied whenever an entry is read out of the
    /// array.
    /// </summary>
    public struct WeaponAffinity
    {
        public Skills.SkillType Skill;

        /// <summary>Progression state that unlocks this affinity.</summary>
        public int UnlockState;

        /// <summary>
        /// FlatDamageType names the damage type FlatDamage is added as. FlatDamage is 0 in every
        /// entry below, so only the percent fields carry a bonus.
        /// </summary>
        public HitData.DamageType FlatDamageType;
        public float FlatDamage;
        public float DamagePercent;
        /// <summary>
        /// Every entry uses 0.20 here and 0 for StaminaFlat.
        /// </summary>
        public float StaminaPercent;
        public float StaminaFlat;
        /// <summary>
        /// A $-prefixed localisation token rather than the text shown to the player.
        /// </summary>
        public string DisplayName;
    }

    /// <summary>
    /// Entries are ordered by unlock state 1, 2, 3 and 6. A player at state 4, for example, has the
    /// first three unlocked but not crossbows.
    /// </summary>
    public static readonly WeaponAffinity[] WeaponAffinities =
    {
        new WeaponAffinity
        {
            // Each entry's FlatDamageType matches its weapon's physical damage: blunt for clubs,
            // pierce for bows and crossbows, slash for axes.
            Skill = Skills.SkillType.Clubs,
            UnlockState = 1,
            FlatDamageType = HitData.DamageType.Blunt,
            FlatDamage = 0f,
            DamagePercent = 0.15f,
            StaminaPercent = 0.20f,
            StaminaFlat = 0f,
            DisplayName = "$rov_compendium_dvergar_weapon_hammer"
        },
        new WeaponAffinity
        {
            Skill = Skills.SkillType.Bows,
            UnlockState = 2,
            FlatDamageType = HitData.DamageType.Pierce,
            FlatDamage = 0f,
            DamagePercent = 0.15f,
            StaminaPercent = 0.20f,
            StaminaFlat = 0f,
            DisplayName = "$rov_compendium_dvergar_weapon_bow"
        },
        new WeaponAffinity
        {
            Skill = Skills.SkillType.Axes,
            UnlockState = 3,
            FlatDamageType = HitData.DamageType.Slash,
            FlatDamage = 0f,
            DamagePercent = 0.15f,
            StaminaPercent = 0.20f,
            StaminaFlat = 0f,
            DisplayName = "$rov_compendium_dvergar_weapon_axe"
        },
        new WeaponAffinity
        {
            Skill = Skills.SkillType.Crossbows,
            UnlockState = 6,
            FlatDamageType = HitData.DamageType.Pierce,
            FlatDamage = 0f,
            DamagePercent = 0.15f,
            StaminaPercent = 0.20f,
            StaminaFlat = 0f,
            DisplayName = "$rov_compendium_dvergar_weapon_crossbow"
        }
    };

    /// <summary>Item names counted as ore drops.</summary>
    public static readonly string[] OreDropNames =
    {
        "copperore", "tinore", "ironscrap", "silverore", "blackmetalscrap", "flametalore"
    };

    /// <summary>Smithing cost discount per progression state, indexed 1..8 (index 0 unused).</summary>
    public static readonly float[] SmithingDiscountByState = { 0f, 0f, 0f, 0f, 0.20f, 0.40f, 0.40f, 0.40f, 0.40f };

    /// <summary>Item names the discounts apply to.</summary>
    public static readonly string[] DiscountedResourceNames =
    {
        "copper", "tin", "bronze", "iron", "silver", "blackmetal", "flametal",
        "ironnails", "bronzenails",
        "copperore", "tinore", "silverore", "flametalore",
        "ruby", "amber", "amberpearl",
        "coins", "silvernecklace"
    };

    /// <summary>Discount on the trader's prices per progression state, indexed 1..8 (index 0 unused).</summary>
    public static readonly float[] TraderBuyDiscountByState = { 0f, 0f, 0f, 0f, 0.10f, 0.15f, 0.20f, 0.25f, 0.25f };

    /// <summary>Bonus when selling to a trader per progression state, indexed 1..8 (index 0 unused).</summary>
    public static readonly float[] TraderSellBonusByState = { 0f, 0f, 0f, 0f, 0.10f, 0.20f, 0.30f, 0.40f, 0.40f };

    /// <summary>Marker colour for ore veins.</summary>
    public static readonly Color RunicPingOreColor = new Color(0.4f, 0.8f, 1f);

    /// <summary>Marker colour for hidden enemies.</summary>
    public static readonly Color RunicPingEnemyColor = new Color(1f, 0.35f, 0.35f);

    /// <summary>Ore vein names, in lowercase for compare-after-ToLower.</summary>
    public static readonly string[] RunicPingVeinNames =
    {
        "copper", "tin", "silvervein", "obsidian", "meteorite", "flametal", "mudpile", "leviathan"
    };
}

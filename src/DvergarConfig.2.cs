using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim;

// Tuning for the Dvergar race. The adjustable values read through to DvergarConfigManagement.
public static class DvergarConfig
{
    public const string RaceId = "Dvergar";

    // Shared passive status effect carrying the race's damage / regeneration / stamina / skill modifiers.
    public const string StatsSE = "SE_DvergarStats";

    // Status effect carrying a loaded Runic Overcharge.
    public const string OverchargeSE = "SE_DvergarOvercharge";

    // HUD cooldown markers for Runic Ping.
    public const string RunicPingCdSE = "SE_DvergarRunicPingCooldown";

    // HUD cooldown marker for Runic Overcharge.
    public const string OverchargeCdSE = "SE_DvergarOverchargeCooldown";

    // ZDO key for the Dvergar state value.
    public const string StateZdoKey = "RacesOfValheim_DvergarState";

    // One-star and two-star tier states.
    public const int OneStarState = 4;
    public const int TwoStarState = 8;

    // Saturation and value bounds for the star colour.
    public const float StarMinSaturation = 0.25f;
    public const float StarMinValue = 0.2f;
    public const float StarMaxValue = 0.85f;

    // Overall scale applied to the Dvergar's model.
    public static readonly float VisualScale = 0.78f;

    public static readonly Color SkinColor = new Color(0.42f, 0.52f, 0.68f, 1f);

    // Near-white hair.
    public static readonly Color HairColor = new Color(0.85f, 0.87f, 0.92f, 1f);

    // Skin colour at two stars, darker than normal.
    public static readonly Color TwoStarSkinColor = new Color(0.34f, 0.37f, 0.44f, 1f);

    // Source Dverger prefab and the name of its Visual child.
    public const string DvergerPrefabName = "Dverger";
    public const string DvergerVisualName = "Visual";

    // Bone the Dverger hood attaches to.
    public const string HoodBoneName = "hat1";

    public const string BodyRootBoneName = "Root";
    public const string PlayerHeadBoneName = "Head";

    // Progression states at which the mining affinity and the two runic abilities unlock.
    public const int MiningAffinityState = 2;
    public const int RunicPingState = 6;
    public const int RunicOverchargeState = 8;

    public static readonly float EyeSeparation = 0.032f;
    public static readonly float EyeForward = 0.081f;
    public static readonly float EyeHeight = 0.181f;
    public static readonly float EyeSize = 0.062f;

    // Scale applied to the eye emission on top of BaseEyeColor.
    public static readonly float EyeGlowStrength = 0.3f;

    public static readonly float LeftEyeSizeMultiplier = 0.85f;

    // The emission colour uses HDR values > 1 so bloom actually picks it up.
    public static readonly Color BaseEyeColor = new Color(0f, 2.2f, 1.8f, 1f);

    public static readonly Vector3 HoodOffsetPosition = new Vector3(0f, 0f, 0f);
    public static readonly Vector3 HoodOffsetRotation = new Vector3(0f, 0f, -0f);
    public static readonly float HoodExtraScale = 1f;

    // Flat max-health malus per state.
    public static readonly float[] HealthMalusByState = new float[] { 0f, 10f, 10f, 10f, 13f, 15f, 17.5f, 20f, 20f };

    // Floor on the Dvergar's max health, however many malus stack up, so the race is never a one-shot.
    public static float MinMaxHealth => DvergarConfigManagement.MinMaxHealth.Value;

    // Lightning added to every blow the player lands, per progression state.
    public static float ElementalDamagePerState => DvergarConfigManagement.ElementalDamagePerState.Value;

    public static readonly HitData.DamageType ElementalDamageType = HitData.DamageType.Lightning;

    // Weapon affinities, each bound to one skill and unlocked at a progression state.
    public struct WeaponAffinity
    {
        public Skills.SkillType Skill;

        public int UnlockState;

        public HitData.DamageType FlatDamageType;

        public float FlatDamage;

        // Fraction of extra damage. 0.15 is 15%.
        public float DamagePercent;

        // Fraction of stamina refunded.
        public float StaminaPercent;

        public float StaminaFlat;

        // Localization key of the weapon's display name.
        public string DisplayName;
    }

    public static readonly WeaponAffinity[] WeaponAffinities = new WeaponAffinity[]
    {
        new()
        {
            Skill = Skills.SkillType.Clubs,
            UnlockState = 1,
            FlatDamageType = HitData.DamageType.Blunt,
            FlatDamage = 0f,
            DamagePercent = 0.15f,
            StaminaPercent = 0.2f,
            StaminaFlat = 0f,
            DisplayName = "$rov_compendium_dvergar_weapon_hammer"
        },
        new()
        {
            Skill = Skills.SkillType.Bows,
            UnlockState = 2,
            FlatDamageType = HitData.DamageType.Pierce,
            FlatDamage = 0f,
            DamagePercent = 0.15f,
            StaminaPercent = 0.2f,
            StaminaFlat = 0f,
            DisplayName = "$rov_compendium_dvergar_weapon_bow"
        },
        new()
        {
            Skill = Skills.SkillType.Axes,
            UnlockState = 3,
            FlatDamageType = HitData.DamageType.Slash,
            FlatDamage = 0f,
            DamagePercent = 0.15f,
            StaminaPercent = 0.2f,
            StaminaFlat = 0f,
            DisplayName = "$rov_compendium_dvergar_weapon_axe"
        },
        new()
        {
            Skill = Skills.SkillType.Crossbows,
            UnlockState = 6,
            FlatDamageType = HitData.DamageType.Pierce,
            FlatDamage = 0f,
            DamagePercent = 0.15f,
            StaminaPercent = 0.2f,
            StaminaFlat = 0f,
            DisplayName = "$rov_compendium_dvergar_weapon_crossbow"
        }
    };

    // Ore prefabs: copper, tin, iron scrap, silver, black metal scrap and flametal.
    public static readonly string[] OreDropNames = new string[]
    {
        "copperore", "tinore", "ironscrap", "silverore", "blackmetalscrap", "flametalore"
    };

    // Mining affinity.
    //
    // MiningDamageMultiplier multiplies the pickaxe's damage against rock.
    // MiningStaminaPercent is the fraction of stamina saved per pickaxe swing.
    // MiningExtraDropChance is the chance a mined vein yields one extra unit of ore.
    public static float MiningDamageMultiplier => DvergarConfigManagement.MiningDamageMultiplier.Value;
    public static float MiningStaminaPercent => DvergarConfigManagement.MiningStaminaPercent.Value;
    public static float MiningExtraDropChance => DvergarConfigManagement.MiningExtraDropChance.Value;

    // Smithing discount per state.
    public static readonly float[] SmithingDiscountByState = new float[] { 0f, 0f, 0f, 0f, 0.2f, 0.4f, 0.4f, 0.4f, 0.4f };

    // Materials that count for the resource discount.
    public static readonly string[] DiscountedResourceNames = new string[]
    {
        // refined and processed metals
        "copper", "tin", "bronze", "iron", "silver", "blackmetal", "flametal",
        "ironnails", "bronzenails",
        // raw ores
        "copperore", "tinore", "silverore", "flametalore",
        // gems and currency
        "ruby", "amber", "amberpearl", "coins", "silvernecklace"
    };

    // Merchant price cut per state.
    public static readonly float[] TraderBuyDiscountByState = new float[] { 0f, 0f, 0f, 0f, 0.1f, 0.15f, 0.2f, 0.25f, 0.25f };

    // Sell-back bonus per state.
    public static readonly float[] TraderSellBonusByState = new float[] { 0f, 0f, 0f, 0f, 0.1f, 0.2f, 0.3f, 0.4f, 0.4f };

    // Runic Ping: a scan that marks nearby ore veins and hidden enemies with lights.
    public static float RunicPingEitrCost => DvergarConfigManagement.RunicPingEitrCost.Value;
    public static float RunicPingRadius => DvergarConfigManagement.RunicPingRadius.Value;
    public static float RunicPingDuration => DvergarConfigManagement.RunicPingDuration.Value;
    public static float RunicPingCooldown => DvergarConfigManagement.RunicPingCooldown.Value;
    public static float RunicPingLightRange => DvergarConfigManagement.RunicPingLightRange.Value;
    public static float RunicPingLightIntensity => DvergarConfigManagement.RunicPingLightIntensity.Value;

    // Marker light colours for ore and for enemies.
    public static readonly Color RunicPingOreColor = new Color(0.4f, 0.8f, 1f);
    public static readonly Color RunicPingEnemyColor = new Color(1f, 0.35f, 0.35f);

    // Prefab name fragments that mark an ore vein.
    public static readonly string[] RunicPingVeinNames = new string[]
    {
        "copper", "tin", "silvervein", "obsidian", "meteorite", "flametal", "mudpile", "leviathan"
    };

    public static float RunicOverchargeEitrCost => DvergarConfigManagement.RunicOverchargeEitrCost.Value;
    public static float RunicOverchargeMultiplier => DvergarConfigManagement.RunicOverchargeMultiplier.Value;
    public static float RunicOverchargeWindow => DvergarConfigManagement.RunicOverchargeWindow.Value;
    public static float RunicOverchargeCooldown => DvergarConfigManagement.RunicOverchargeCooldown.Value;

    // Returns the value for an exact state, clamped into the table's own range so a table
    // declared at 7 entries still answers cleanly at state 8.
    public static float Lookup(float[] table, int state)
    {
        if (table == null || table.Length == 0)
        {
            return 0f;
        }

        int index = Mathf.Clamp(state, 1, table.Length - 1);

        return table[index];
    }
}

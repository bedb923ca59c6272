/*
 * Declares the Trol race's tunable settings as static BepInEx config entries and binds them all in
 * one Bind call against a ConfigFile. Every entry field stays null until Bind has run, so code
 * that reads a .Value before then throws; Bind has to run at startup before patches such as the
 * damage and farming ones fire. Each Bind call pairs a section and key name with a default and a
 * description. Numeric entries also carry an AcceptableValueRange that BepInEx uses to clamp what
 * it reads. The two readonly colours exist to serve as the defaults for the appearance entries.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim
{
    public static class TrolConfig
    {
        /// <summary>
        /// Keybinds for the throw, the True Form toggle and the log grab; Bind gives them the
        /// defaults G, H and E.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ThrowRockKey;
        public static ConfigEntry<KeyboardShortcut> TrueFormKey;
        public static ConfigEntry<KeyboardShortcut> GrabLogKey;

        // Trol colours. Other players see this avatar in the same colours.
        // The game multiplies skin with the skin texture, so the in-game
        // result is a little darker than the swatch. Valheim's own
        // trolls are 7FA8C9.
        public static ConfigEntry<Color> SkinColor;
        public static ConfigEntry<Color> HairColor;
        /// <summary>
        /// Public readonly values passed to Bind as the defaults of the two colour entries;
        /// components are 0 to 1 floats with full alpha.
        /// </summary>
        public static readonly Color DefaultSkinColor = new Color(0.1f, 0.6f, 0.7f, 1f);
        public static readonly Color DefaultHairColor = new Color(0.9f, 0.8f, 0.4f, 1f);

        /// <summary>
        /// Passive bonuses. The ApplyDamage prefix adds the Bonemass bonus at progression state 4
        /// or above, the Yagluth bonus at 6 or above, and the True Form bonus while that status
        /// effect is on. All three stack, so at the defaults a state 6 Trol in True Form gets
        /// 10+5+40 = 55 extra blunt on a club hit.
        /// </summary>
        public static ConfigEntry<float> FireWeaknessMultiplier;
        public static ConfigEntry<float> BonemassMeleeBonus;
        public static ConfigEntry<float> YagluthMeleeBonus;
        public static ConfigEntry<float> TrueFormMeleeBonus;
        public static ConfigEntry<float> RegenMultiplierBonus;
        public static ConfigEntry<float> FavoredSkillXPMultiplier;
        public static ConfigEntry<float> CarryWeightBonusBase;
        public static ConfigEntry<float> CarryWeightBonusBonemass;
        public static ConfigEntry<float> CarryWeightBonusYagluth;
        public static ConfigEntry<float> ArmorBonusPerState;

        /// <summary>
        /// Throw settings. The two cooldowns split human form from True Form, and rocks and logs
        /// each have their own launch speed.
        /// </summary>
        public static ConfigEntry<float> ThrowRockCooldown;
        public static ConfigEntry<float> ThrowRockCooldownTrueForm;
        public static ConfigEntry<float> ThrowRockBaseDamage;
        public static ConfigEntry<float> ThrowRockBonemassBonus;
        public static ConfigEntry<float> ThrowRockYagluthBonus;
        public static ConfigEntry<float> ThrowRockTrueFormBonus;
        public static ConfigEntry<float> ThrowRockProjectileVelocity;
        public static ConfigEntry<float> ThrowLogVelocity; 

        /// <summary>
        /// True Form timing and size; per their descriptions, Normal applies at tiers 5 and 6 and
        /// Advanced at tier 7 and above.
        /// </summary>
        public static ConfigEntry<float> TrueFormDuration;
        public static ConfigEntry<float> TrueFormCooldown;
        public static ConfigEntry<float> TrueFormScaleNormal;
        public static ConfigEntry<float> TrueFormScaleAdvanced;

        // True Form is two things. Legacy keeps the old one, your own
        // Trol grown bigger with weapons in hand. Off means the form is
        // Valheim's own troll mask with its punch and slam, which is
        // what player-model mods such as VRM assume. Other players see
        // whichever one you are in.
        public static ConfigEntry<bool> TrueFormLegacy;
        /// <summary>
        /// Per its description this is a share of the True Form Scale rather than a scale of its
        /// own: with 1 and the default Scale of 2 the troll stands at 2, and with 0.5 it stands at
        /// 1.
        /// </summary>
        public static ConfigEntry<float> TrueFormModelSize;
        public static ConfigEntry<float> TrueFormTrollDamageShare;
        public static ConfigEntry<float> TrueFormAttackReach;
        public static ConfigEntry<bool> TrueFormSlamCrater;

        /// <summary>
        /// Log durability counts hits: the defaults of 6 max and 1 drain give six hits, and a drain
        /// of 2 gives three.
        /// </summary>
        public static ConfigEntry<float> LogWeaponMaxDurability;
        public static ConfigEntry<float> LogWeaponDurabilityDrainPerHit;

        /// <summary>
        /// TrolFarmingHelper multiplies this by the progression state, so the default 3 at state 5
        /// adds 15 chop or pickaxe damage to an unarmed hit.
        /// </summary>
        public static ConfigEntry<float> UnarmedFarmingDamageBonusPerState;

        /// <summary>
        /// Must run once before any entry is read. BepInEx finds a saved value by its section and
        /// key strings, so renaming either one makes existing user files fall back to the default.
        /// A saved value outside its range is clamped on load rather than rejected.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // The colour entries carry no AcceptableValueRange, so any colour the user enters is
            // kept as it is.
            SkinColor = config.Bind(
                "Trol - Appearance", "Skin Color", DefaultSkinColor,
                new ConfigDescription(
                    "Your Trol's skin. Other players see it too. " +
                    "The game multiplies it with the skin texture, so " +
                    "it comes out a little darker than the swatch. " +
                    "For the look of Valheim's own trolls try 7FA8C9."));

            HairColor = config.Bind(
                "Trol - Appearance", "Hair Color", DefaultHairColor,
                new ConfigDescription(
                    "Your Trol's hair and beard. Other players see it too."));

            ThrowRockKey = config.Bind("Trol - Keybinds", "Throw Rock", new KeyboardShortcut(KeyCode.G), new ConfigDescription("Throws a rock (or the log you're holding), tier 3+."));
            TrueFormKey = config.Bind("Trol - Keybinds", "True Form", new KeyboardShortcut(KeyCode.H), new ConfigDescription("Transform into (or revert from) True Form, tier 5+."));
            GrabLogKey = config.Bind("Trol - Keybinds", "Grab Log", new KeyboardShortcut(KeyCode.E), new ConfigDescription("Grabs a felled log as a weapon while looking at one, tier 7+ and already in True Form. Matches vanilla's own interact key rather than reusing the True Form key a second time."));

            // The range starts at 1, so this can raise fire damage but never lower it: 20 fire
            // arrives as 30 at 1.5 and as 60 at the maximum of 3.
            FireWeaknessMultiplier = config.Bind("Trol - Passive Combat", "Fire Weakness Multiplier", 1.5f, new ConfigDescription("Multiplies incoming fire damage (1.5 = 50% weaker).", new AcceptableValueRange<float>(1f, 3f)));
            BonemassMeleeBonus = config.Bind("Trol - Passive Combat", "Bonemass Melee Bonus", 10f, new ConfigDescription("Flat damage added to Clubs/Unarmed/Axes attacks, tier 4+.", new AcceptableValueRange<float>(0f, 100f)));
            YagluthMeleeBonus = config.Bind("Trol - Passive Combat", "Yagluth Melee Bonus", 5f, new ConfigDescription("Additional flat damage added to Clubs/Unarmed/Axes attacks, tier 6+.", new AcceptableValueRange<float>(0f, 100f)));
            TrueFormMeleeBonus = config.Bind("Trol - Passive Combat", "True Form Melee Bonus", 40f, new ConfigDescription("Flat damage added to Clubs/Unarmed/Axes attacks while in True Form.", new AcceptableValueRange<float>(0f, 200f)));
            RegenMultiplierBonus = config.Bind("Trol - Passive Combat", "Regen Multiplier Bonus", 0.10f, new ConfigDescription("Health regen multiplier bonus, tier 3+ (0.10 = +10%).", new AcceptableValueRange<float>(0f, 2f)));
            // The lower bound of 0.5 lets favoured skills learn at half speed, and the upper bound
            // of 5 lets them learn at five times the speed.
            FavoredSkillXPMultiplier = config.Bind("Trol - Passive Combat", "Favored Skill XP Multiplier", 2.0f, new ConfigDescription("Multiplies XP gain for Clubs/Unarmed/Axes/Pickaxes/WoodCutting, tier 2+.", new AcceptableValueRange<float>(0.5f, 5f)));
            CarryWeightBonusBase = config.Bind("Trol - Passive Combat", "Carry Weight Bonus (Base)", 200f, new ConfigDescription("Flat carry weight added, always active.", new AcceptableValueRange<float>(0f, 1000f)));
            CarryWeightBonusBonemass = config.Bind("Trol - Passive Combat", "Carry Weight Bonus (Bonemass)", 50f, new ConfigDescription("Additional flat carry weight, tier 4+.", new AcceptableValueRange<float>(0f, 500f)));
            CarryWeightBonusYagluth = config.Bind("Trol - Passive Combat", "Carry Weight Bonus (Yagluth)", 50f, new ConfigDescription("Additional flat carry weight, tier 6+.", new AcceptableValueRange<float>(0f, 500f)));
            ArmorBonusPerState = config.Bind("Trol - Passive Combat", "Armor Bonus Per State", 3f, new ConfigDescription("Flat armor added, per progression state.", new AcceptableValueRange<float>(0f, 20f)));

            // The human form and True Form cooldowns are separate entries with the same 0 to 300
            // second range; the defaults of 60 and 15 let True Form throw four times as often.
            ThrowRockCooldown = config.Bind("Trol - Throw Rock", "Cooldown", 60f, new ConfigDescription("Seconds between throws in human form.", new AcceptableValueRange<float>(0f, 300f)));
            ThrowRockCooldownTrueForm = config.Bind("Trol - Throw Rock", "Cooldown (True Form)", 15f, new ConfigDescription("Seconds between throws while in True Form.", new AcceptableValueRange<float>(0f, 300f)));
            // Per their descriptions, rock damage is this base plus the tier and True Form bonuses
            // below: at the defaults a state 6 Trol in True Form throws for 25+10+5+40 = 80.
            ThrowRockBaseDamage = config.Bind("Trol - Throw Rock", "Base Damage", 25f, new ConfigDescription("Base blunt damage of a thrown rock (not used when throwing a log).", new AcceptableValueRange<float>(0f, 200f)));
            ThrowRockBonemassBonus = config.Bind("Trol - Throw Rock", "Bonemass Bonus", 10f, new ConfigDescription("Additional damage, tier 4+.", new AcceptableValueRange<float>(0f, 100f)));
            ThrowRockYagluthBonus = config.Bind("Trol - Throw Rock", "Yagluth Bonus", 5f, new ConfigDescription("Additional damage, tier 6+.", new AcceptableValueRange<float>(0f, 100f)));
            ThrowRockTrueFormBonus = config.Bind("Trol - Throw Rock", "True Form Bonus", 40f, new ConfigDescription("Additional damage while in True Form.", new AcceptableValueRange<float>(0f, 200f)));
            ThrowRockProjectileVelocity = config.Bind("Trol - Throw Rock", "Rock Velocity", 20f, new ConfigDescription("Travel speed of a thrown rock.", new AcceptableValueRange<float>(1f, 60f)));
            // Log speed can go up to 150, against 60 for rocks; the description cites the log's
            // weight and drag.
            ThrowLogVelocity = config.Bind("Trol - Throw Rock", "Log Velocity", 60f, new ConfigDescription("Travel speed of a thrown log (compensates for its weight/drag).", new AcceptableValueRange<float>(1f, 150f)));

            // The 5 to 600 second range means a zero-length form cannot be configured.
            TrueFormDuration = config.Bind("Trol - True Form", "Duration", 60f, new ConfigDescription("Seconds True Form lasts before automatically reverting. Ignored once Fader is defeated: the form then lasts until you press the key again.", new AcceptableValueRange<float>(5f, 600f)));
            // The limit is one hour; the default of 600 seconds is ten minutes, set against a
            // default duration of 60 seconds.
            TrueFormCooldown = config.Bind("Trol - True Form", "Cooldown", 600f, new ConfigDescription("Seconds between True Form activations.", new AcceptableValueRange<float>(0f, 3600f)));
            // Both scale entries clamp to 1 to 4, so a scale below 1 cannot be configured.
            TrueFormScaleNormal = config.Bind("Trol - True Form", "Scale", 2f, new ConfigDescription("Model scale while in True Form, tier 5-6.", new AcceptableValueRange<float>(1f, 4f)));
            TrueFormScaleAdvanced = config.Bind("Trol - True Form", "Scale (Tier 7+)", 2.5f, new ConfigDescription("Model scale while in True Form, tier 7+.", new AcceptableValueRange<float>(1f, 4f)));

            TrueFormLegacy = config.Bind("Trol - True Form", "Legacy True Form", false, new ConfigDescription("Off: True Form wears Valheim's own troll, with its punch and ground slam instead of your weapons. On: the old True Form, your own Trol grown bigger with weapons in hand. Turn it on if you use a player model mod such as VRM, which needs the player's body to stay visible. Your own choice: other players see you the way you picked."));
            TrueFormModelSize = config.Bind("Trol - True Form", "Troll Model Size", 1f, new ConfigDescription("How tall the troll stands, as a share of the True Form size set by Scale above. 1 = exactly as tall as the old True Form.", new AcceptableValueRange<float>(0.5f, 2f)));
            // At 0.5 an attack deals half a real troll's damage before the Clubs skill and the
            // flat bonuses are applied, as the description lays out.
            TrueFormTrollDamageShare = config.Bind("Trol - True Form", "Troll Attack Damage", 0.5f, new ConfigDescription("Share of a real troll's damage each troll attack deals. Your Clubs skill then scales it the way it scales a club, and the True Form Melee Bonus and tier bonuses add on top.", new AcceptableValueRange<float>(0.1f, 2f)));
            TrueFormAttackReach = config.Bind("Trol - True Form", "Troll Attack Reach", 1.3f, new ConfigDescription("Multiplies how far the troll's punch and slam reach and how wide they hit. 1 = a real troll's reach at the size you stand.", new AcceptableValueRange<float>(0.5f, 3f)));
            TrueFormSlamCrater = config.Bind("Trol - True Form", "Ground Slam Crater", true, new ConfigDescription("The ground slam digs into the ground where it lands, like a pickaxe blow. Never inside a ward you have no access to."));

            LogWeaponMaxDurability = config.Bind("Trol - Log Weapon", "Max Durability", 6f, new ConfigDescription("Hits a grabbed log weapon survives before breaking, tier 7+.", new AcceptableValueRange<float>(1f, 50f)));
            LogWeaponDurabilityDrainPerHit = config.Bind("Trol - Log Weapon", "Durability Drain Per Hit", 1f, new ConfigDescription("Durability spent per hit landed.", new AcceptableValueRange<float>(0.1f, 10f)));

            // The range is 0 to 20 per state. A value of 0 removes the unarmed farming bonus, but
            // the tool tier raise in TrolFarmingHelper still applies.
            UnarmedFarmingDamageBonusPerState = config.Bind("Trol - Farming", "Unarmed Damage Bonus Per State", 3f, new ConfigDescription("Extra chop/pickaxe damage when farming or mining unarmed, per progression state.", new AcceptableValueRange<float>(0f, 20f)));
        }
    }
}

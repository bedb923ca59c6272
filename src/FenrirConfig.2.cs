/*
 * Declares the plugin's settings as static ConfigEntry handles and fills them all in one Bind call
 * against a BepInEx ConfigFile. Each entry is filed under a "Fenrir - ..." section and a key, and
 * most float entries carry an AcceptableValueRange so BepInEx clamps them into bounds. A read-only
 * label entry, drawn with no control, is added to the form-buff section through BindNote. Other
 * code reads the handles directly, and nothing here listens for later changes.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim
{
    public static class FenrirConfig
    {
        /// <summary>
        /// Keybinds for switching forms and howling; each default is a single key with no
        /// modifiers, and the file can rebind it under the same section and key.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> WolfFormKey;
        public static ConfigEntry<KeyboardShortcut> FenrirFormKey;
        public static ConfigEntry<KeyboardShortcut> CultistFormKey;
        public static ConfigEntry<KeyboardShortcut> HowlKey;

        /// <summary>
        /// Per-state passive values; armor and damage steps are capped at 20 each, while speed and
        /// jump steps are capped at 0.2 by the ranges bound below.
        /// </summary>
        public static ConfigEntry<float> ArmorBonusPerState;
        public static ConfigEntry<float> DamageBonusPerState;
        public static ConfigEntry<float> FallDamageReductionPerState;
        public static ConfigEntry<float> SpeedBonusPerState;
        public static ConfigEntry<float> JumpBonusPerState;
        public static ConfigEntry<float> SunSicknessDuration;

        /// <summary>
        /// Buffs while transformed; the fall damage fields are fractions from 0 to 1, while the
        /// speed and jump bonuses may go up to 3.
        /// </summary>
        public static ConfigEntry<float> FullFormSpeedBonus;
        public static ConfigEntry<float> FullFormJumpBonus;
        public static ConfigEntry<float> FullFormFallDamageReduction;
        public static ConfigEntry<float> WolfFormSpeedBonus;
        public static ConfigEntry<float> WolfFormFallDamageReduction;
        public static ConfigEntry<float> FormStaminaRegenMultiplier;
        public static ConfigEntry<float> FormStaminaDrainReduction;

        /// <summary>
        /// Fenring attack values; all three damages share a 0 to 500 range, and the radius has a
        /// floor of 1, so no sweep radius below 1 can be stored.
        /// </summary>
        public static ConfigEntry<float> FenringHeavyClawDamage;
        public static ConfigEntry<float> FenringLightClawDamage;
        public static ConfigEntry<float> FenringJumpAttackDamage;
        public static ConfigEntry<float> FenringJumpDashSpeed;
        public static ConfigEntry<float> FenringJumpDashUpwardSpeed;
        public static ConfigEntry<float> FenringAttackRadius;
        public static ConfigEntry<float> FenringPushForce;

        /// <summary>
        /// Cultist values; the claw radius and push force use keys that begin with Claw, which
        /// keeps them distinct from the Fire keys in the same section.
        /// </summary>
        public static ConfigEntry<float> CultistClawDamage;
        public static ConfigEntry<float> CultistDoubleClawDamage;
        public static ConfigEntry<float> CultistAttackRadius;
        public static ConfigEntry<float> CultistPushForce;
        public static ConfigEntry<float> CultistFireDamagePerTick;
        public static ConfigEntry<float> CultistFireEitrDrainPerSecond;
        public static ConfigEntry<float> CultistFireMagicSkillScaling;
        public static ConfigEntry<float> CultistFireAttackRadius;

        /// <summary>
        /// Wolf and Ulv reuse key names such as Attack Radius and Push Force; they stay separate
        /// because BepInEx identifies an entry by section plus key.
        /// </summary>
        public static ConfigEntry<float> WolfAttack1Damage;
        public static ConfigEntry<float> WolfAttack2Damage;
        public static ConfigEntry<float> WolfAttack3Damage;
        public static ConfigEntry<float> WolfAttackRadius;
        public static ConfigEntry<float> WolfPushForce;

        /// <summary>
        /// The Ulv section also has a Jump Attack Damage key, like the Fenring section, and each
        /// keeps its own saved value for the same reason.
        /// </summary>
        public static ConfigEntry<float> UlvBiteDamage;
        public static ConfigEntry<float> UlvHeavyBiteDamage;
        public static ConfigEntry<float> UlvJumpAttackDamage;
        public static ConfigEntry<float> UlvLeapSpeed;
        public static ConfigEntry<float> UlvAttackRadius;
        public static ConfigEntry<float> UlvPushForce;

        public static ConfigEntry<bool> DebugFormHits;

        /// <summary>
        /// Must run before any handle is read, since every field is null until its own Bind call
        /// returns. For each entry, ConfigFile.Bind returns the value stored in the file under the
        /// same section and key when one exists, and otherwise writes the default given here.
        /// Binding a section and key that is already bound returns the existing entry.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Renaming a section or key here leaves the user's saved value behind in the file, and
            // the new key starts again from its default.
            WolfFormKey = config.Bind("Fenrir - Keybinds", "Wolf Form", new KeyboardShortcut(KeyCode.G),
                new ConfigDescription("Transform into (or revert from) a Wolf/Ulv, tier 3+.", null));
            FenrirFormKey = config.Bind("Fenrir - Keybinds", "Fenrir Form", new KeyboardShortcut(KeyCode.H),
                new ConfigDescription("Transform into (or revert from) a Fenring/Ulv, tier 4+.", null));
            CultistFormKey = config.Bind("Fenrir - Keybinds", "Cultist Form", new KeyboardShortcut(KeyCode.J),
                new ConfigDescription("Transform into (or revert from) a Cultist, tier 6+.", null));
            HowlKey = config.Bind("Fenrir - Keybinds", "Howl", new KeyboardShortcut(KeyCode.O),
                new ConfigDescription("Howls in Fenring or Cultist form. Cosmetic only.", null));

            // AcceptableValueRange makes BepInEx clamp the value when it is loaded or set: a file
            // value of 30 here becomes 20, and -1 becomes 0.
            ArmorBonusPerState = config.Bind("Fenrir - Passive Combat", "Armor Bonus Per State", 3f,
                new ConfigDescription("Flat armor added, per progression state.",
                    new AcceptableValueRange<float>(0f, 20f)));
            DamageBonusPerState = config.Bind("Fenrir - Passive Combat", "Damage Bonus Per State", 5f,
                new ConfigDescription("Flat physical damage added to equipped weapons, per progression state.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // Stored as a fraction from 0 to 1; the default 0.1 is one tenth, not ten.
            FallDamageReductionPerState = config.Bind("Fenrir - Passive Combat", "Fall Damage Reduction Per State", .1f,
                new ConfigDescription("Fall damage reduction added per progression state, capped at 100%.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SpeedBonusPerState = config.Bind("Fenrir - Passive Combat", "Speed Bonus Per State", .03f,
                new ConfigDescription("Move speed multiplier added, per progression state.",
                    new AcceptableValueRange<float>(0f, .2f)));
            JumpBonusPerState = config.Bind("Fenrir - Passive Combat", "Jump Bonus Per State", .03f,
                new ConfigDescription("Jump height multiplier added, per progression state.",
                    new AcceptableValueRange<float>(0f, .2f)));
            // The lower bound is the integer literal 0, which converts to the float 0 for the
            // range.
            SunSicknessDuration = config.Bind("Fenrir - Passive Combat", "Sun Sickness Duration", 60f,
                new ConfigDescription("Seconds of forced human form after being reverted by sunrise.",
                    new AcceptableValueRange<float>(0, 300f)));

            // The note's text is used as its key, so changing the wording creates a new entry in
            // the file.
            BindNote(config, "Fenrir - Form Buffs", "Note: these values need a relog to take effect.");
            FullFormSpeedBonus = config.Bind("Fenrir - Form Buffs", "Full Form Speed Bonus", 1f,
                new ConfigDescription("Speed multiplier bonus while in Fenring or Cultist form.",
                    new AcceptableValueRange<float>(0f, 3f)));
            FullFormJumpBonus = config.Bind("Fenrir - Form Buffs", "Full Form Jump Bonus", 1f,
                new ConfigDescription("Jump multiplier bonus while in Fenring or Cultist form.",
                    new AcceptableValueRange<float>(0f, 3f)));
            FullFormFallDamageReduction = config.Bind("Fenrir - Form Buffs", "Full Form Fall Damage Reduction", 1f,
                new ConfigDescription("Fall damage reduction while in Fenring or Cultist form (1 = immune).",
                    new AcceptableValueRange<float>(0f, 1f)));
            WolfFormSpeedBonus = config.Bind("Fenrir - Form Buffs", "Wolf Form Speed Bonus", .5f,
                new ConfigDescription("Speed multiplier bonus while in Wolf or Ulv form.",
                    new AcceptableValueRange<float>(0f, 3f)));
            WolfFormFallDamageReduction = config.Bind("Fenrir - Form Buffs", "Wolf Form Fall Damage Reduction", .5f,
                new ConfigDescription("Fall damage reduction while in Wolf or Ulv form.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The range starts at 1: a value of 0.5 in the file is raised to 1 on load.
            FormStaminaRegenMultiplier = config.Bind("Fenrir - Form Buffs", "Stamina Regen Multiplier", 1.3f,
                new ConfigDescription("Stamina regen multiplier in any transformed state.",
                    new AcceptableValueRange<float>(1f, 5f)));
            // Clamped to 0 through 1, so a stored 1.5 loads as 1.
            FormStaminaDrainReduction = config.Bind("Fenrir - Form Buffs", "Stamina Drain Reduction", .2f,
                new ConfigDescription("Reduction to running stamina drain in any transformed state.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FenringHeavyClawDamage = config.Bind("Fenrir - Fenring Attacks", "Heavy Claw Damage", 110f,
                new ConfigDescription("Base damage of the heavy claw (Right Mouse), before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 500f)));
            FenringLightClawDamage = config.Bind("Fenrir - Fenring Attacks", "Light Claw Damage", 60f,
                new ConfigDescription("Base damage of the light claw (Left Mouse), before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 500f)));
            FenringJumpAttackDamage = config.Bind("Fenrir - Fenring Attacks", "Jump Attack Damage", 95f,
                new ConfigDescription("Base damage of the leaping attack (Middle Mouse), before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 500f)));
            // The two leap speeds are clamped separately, forward speed to 0 through 60 and upward
            // speed to 0 through 30; a stored forward speed of 70 loads as 60.
            FenringJumpDashSpeed = config.Bind("Fenrir - Fenring Attacks", "Jump Dash Speed", 31.5f,
                new ConfigDescription("Forward speed during the leap.",
                    new AcceptableValueRange<float>(0f, 60f)));
            FenringJumpDashUpwardSpeed = config.Bind("Fenrir - Fenring Attacks", "Jump Dash Upward Speed", 13.1f,
                new ConfigDescription("Upward speed during the first half of the leap.",
                    new AcceptableValueRange<float>(0f, 30f)));
            // Floor of 1: a stored 0.5 loads as 1, so the sweep radius cannot be made smaller than
            // that from the file.
            FenringAttackRadius = config.Bind("Fenrir - Fenring Attacks", "Attack Radius", 2.5f,
                new ConfigDescription("Hit-sweep radius for all three attacks.",
                    new AcceptableValueRange<float>(1f, 10f)));
            FenringPushForce = config.Bind("Fenrir - Fenring Attacks", "Push Force", 30f,
                new ConfigDescription("Knockback applied on a hit.",
                    new AcceptableValueRange<float>(0f, 100f)));

            CultistClawDamage = config.Bind("Fenrir - Cultist Attacks", "Claw Damage", 85f,
                new ConfigDescription("Base damage of the single claw (Left Mouse), before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 500f)));
            CultistDoubleClawDamage = config.Bind("Fenrir - Cultist Attacks", "Double Claw Damage", 140f,
                new ConfigDescription("Base damage of the double claw (Middle Mouse), before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 500f)));
            CultistAttackRadius = config.Bind("Fenrir - Cultist Attacks", "Claw Attack Radius", 2.5f,
                new ConfigDescription("Hit-sweep radius for both claw attacks.",
                    new AcceptableValueRange<float>(1f, 10f)));
            CultistPushForce = config.Bind("Fenrir - Cultist Attacks", "Claw Push Force", 30f,
                new ConfigDescription("Knockback applied by a claw hit.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Only the per-tick amount is set here; no entry in this class sets the tick length.
            CultistFireDamagePerTick = config.Bind("Fenrir - Cultist Attacks", "Fire Damage Per Tick", 20f,
                new ConfigDescription("Fire damage per 0.2s tick while channeling (Right Mouse held), before the Elemental Magic skill bonus.",
                    new AcceptableValueRange<float>(0f, 100f)));
            CultistFireEitrDrainPerSecond = config.Bind("Fenrir - Cultist Attacks", "Fire Eitr Drain Per Second", 12.5f,
                new ConfigDescription("Eitr spent per second while channeling fire.",
                    new AcceptableValueRange<float>(0f, 100f)));
            CultistFireMagicSkillScaling = config.Bind("Fenrir - Cultist Attacks", "Fire Magic Skill Scaling", .5f,
                new ConfigDescription("Extra fire damage per tick, per point of Elemental Magic skill.",
                    new AcceptableValueRange<float>(0f, 5f)));
            CultistFireAttackRadius = config.Bind("Fenrir - Cultist Attacks", "Fire Attack Radius", 3f,
                new ConfigDescription("Hit-sweep radius for the fire breath.",
                    new AcceptableValueRange<float>(1f, 15f)));

            // The Wolf damage ranges stop at 300, below the 500 limit on Fenring and Cultist
            // damage.
            WolfAttack1Damage = config.Bind("Fenrir - Wolf Attacks", "Attack 1 Damage", 40f,
                new ConfigDescription("Base damage of the Left Mouse attack, before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 300f)));
            WolfAttack2Damage = config.Bind("Fenrir - Wolf Attacks", "Attack 2 Damage", 60f,
                new ConfigDescription("Base damage of the Right Mouse attack, before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 300f)));
            WolfAttack3Damage = config.Bind("Fenrir - Wolf Attacks", "Attack 3 Damage", 80f,
                new ConfigDescription("Base damage of the Middle Mouse attack, before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 300f)));
            WolfAttackRadius = config.Bind("Fenrir - Wolf Attacks", "Attack Radius", 2f,
                new ConfigDescription("Hit-sweep radius for all three attacks.",
                    new AcceptableValueRange<float>(1f, 10f)));
            WolfPushForce = config.Bind("Fenrir - Wolf Attacks", "Push Force", 20f,
                new ConfigDescription("Knockback applied on a hit.",
                    new AcceptableValueRange<float>(0f, 100f)));

            UlvBiteDamage = config.Bind("Fenrir - Ulv Attacks", "Bite Damage", 40f,
                new ConfigDescription("Base damage of the Left Mouse bite, before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 300f)));
            UlvHeavyBiteDamage = config.Bind("Fenrir - Ulv Attacks", "Heavy Bite Damage", 60f,
                new ConfigDescription("Base damage of the Right Mouse bite, before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 300f)));
            UlvJumpAttackDamage = config.Bind("Fenrir - Ulv Attacks", "Jump Attack Damage", 80f,
                new ConfigDescription("Base damage of the leaping Middle Mouse attack, before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 300f)));
            UlvLeapSpeed = config.Bind("Fenrir - Ulv Attacks", "Leap Speed", 18f,
                new ConfigDescription("Forward speed during the leap attack.",
                    new AcceptableValueRange<float>(0f, 40f)));
            UlvAttackRadius = config.Bind("Fenrir - Ulv Attacks", "Attack Radius", 2f,
                new ConfigDescription("Hit-sweep radius for all three attacks.",
                    new AcceptableValueRange<float>(1f, 10f)));
            UlvPushForce = config.Bind("Fenrir - Ulv Attacks", "Push Force", 25f,
                new ConfigDescription("Knockback applied on a hit.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // No AcceptableValues argument is passed, unlike the ranged entries, so any bool loads
            // unchanged.
            DebugFormHits = config.Bind("Fenrir - Debug", "Debug: Log Form Hits", false,
                new ConfigDescription("Writes one log line per claw or bite: what was in reach, what it hit, and why anything was skipped. For bug reports about attacks that do no damage."));
        }

        /// <summary>
        /// Adds a bool entry that serves only as a label. The text becomes the key and the
        /// description is empty. The ConfigurationManagerAttributes set a sort order of 100, a
        /// drawer that draws nothing, no default button and read-only status. A settings UI that
        /// honors these attributes therefore shows only the key name. The bool is still written to
        /// the file with the value false.
        /// </summary>
        private static void BindNote(ConfigFile config, string section, string text)
        {
            config.Bind(section, text, false, new ConfigDescription("",
                null, new ConfigurationManagerAttributes { Order = 100, CustomDrawer = DrawNothing, HideDefaultButton = true, ReadOnly = true }));
        }

        /// <summary>
        /// The custom drawer draws no control, so only the entry's name stays visible.
        /// </summary>
        private static void DrawNothing(ConfigEntryBase entry) { }
    }
}

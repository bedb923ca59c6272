/*
 * Declares and binds the BepInEx configuration entries that tune a shapeshifting race: hotkeys,
 * passive bonuses per progression state, form buffs, attack damage, stamina, reach and knockback
 * for each form, and eye glow. Each entry is a static field that holds nothing until Bind runs, so
 * Bind must run once before any other code reads a field. Bind gives each field its section, key,
 * default and, for floats, an AcceptableValueRange. BindNote adds a read-only line to a section,
 * which the configuration manager draws through the empty DrawNothing method.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Config of the Fenrir race.
/// </summary>
public static class FenrirConfig
{
    /*
     * Keyboard shortcuts.
     */
    public static ConfigEntry<KeyboardShortcut> WolfFormKey = null!;
    /// <summary>
    /// Each field starts as null behind the null-forgiving operator, which only quiets the
    /// compiler. Reading .Value on any of these fields before FenrirConfig.Bind has run throws a
    /// NullReferenceException.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> FenrirFormKey = null!;
    public static ConfigEntry<KeyboardShortcut> CultistFormKey = null!;
    public static ConfigEntry<KeyboardShortcut> HowlKey = null!;

    /*
     * Passive combat bonuses gained per level of progression. Flat added
     * armor, flat added physical damage to the wielded weapons, flat fall
     * damage reduction, and multiplicative bonuses to movement speed and
     * jump height.
     */
    public static ConfigEntry<float> ArmorBonusPerState = null!;
    /// <summary>
    /// Bind gives this the same 0 to 20 range as the armor bonus, with a default of 5 against 3 for
    /// armor.
    /// </summary>
    public static ConfigEntry<float> DamageBonusPerState = null!;
    public static ConfigEntry<float> FallDamageReductionPerState = null!;
    public static ConfigEntry<float> SpeedBonusPerState = null!;
    /// <summary>
    /// Like the speed bonus, its default is 0.03 and its range stops at 0.2.
    /// </summary>
    public static ConfigEntry<float> JumpBonusPerState = null!;

    /* Seconds of forced human form after being reverted by sunrise. */
    public static ConfigEntry<float> SunSicknessDuration = null!;

    /*
     * Superhuman senses: the radius within which nearby creatures glow while
     * in any form.
     */
    public static ConfigEntry<float> SensesRadius = null!;

    /*
     * Per-form buffs. These need a relog to take effect: the buff is computed
     * when a form is taken and not recalculated mid-form.
     */
    public static ConfigEntry<float> FullFormSpeedBonus = null!;
    public static ConfigEntry<float> FullFormJumpBonus = null!;
    public static ConfigEntry<float> FullFormFallDamageReduction = null!;
    public static ConfigEntry<float> WolfFormSpeedBonus = null!;
    public static ConfigEntry<float> UlvFormSpeedBonus = null!;
    /// <summary>
    /// Unlike the other form buffs, this one and CultistExtraDamageTaken each name a single form,
    /// and they push damage taken in opposite directions.
    /// </summary>
    public static ConfigEntry<float> FenringDamageReduction = null!;
    public static ConfigEntry<float> CultistExtraDamageTaken = null!;
    public static ConfigEntry<float> WolfFormFallDamageReduction = null!;

    /* Stamina multipliers while in any transformed state. */
    public static ConfigEntry<float> FormStaminaRegenMultiplier = null!;
    /// <summary>
    /// Bind limits this to 0 to 1 and FormStaminaRegenMultiplier to 1 to 5, so neither setting can
    /// make transformed stamina worse than it is by default.
    /// </summary>
    public static ConfigEntry<float> FormStaminaDrainReduction = null!;

    /*
     * Fenring attack tuning. Damage values are before the Unarmed skill bonus.
     */
    public static ConfigEntry<float> FenringHeavyClawDamage = null!;
    public static ConfigEntry<float> FenringLightClawDamage = null!;
    public static ConfigEntry<float> FenringJumpAttackDamage = null!;
    public static ConfigEntry<float> FenringJumpDashSpeed = null!;
    public static ConfigEntry<float> FenringJumpDashUpwardSpeed = null!;
    public static ConfigEntry<float> FenringAttackRadius = null!;
    /// <summary>
    /// The Cultist, Wolf and Ulv groups below repeat this radius and push pair with their own
    /// entries and defaults.
    /// </summary>
    public static ConfigEntry<float> FenringPushForce = null!;

    /* Cultist attack tuning. */
    public static ConfigEntry<float> CultistClawDamage = null!;
    public static ConfigEntry<float> CultistDoubleClawDamage = null!;
    public static ConfigEntry<float> CultistAttackRadius = null!;
    public static ConfigEntry<float> CultistPushForce = null!;
    public static ConfigEntry<float> CultistFireDamagePerTick = null!;
    public static ConfigEntry<float> CultistFireEitrDrainPerSecond = null!;
    public static ConfigEntry<float> CultistFireMagicSkillScaling = null!;
    public static ConfigEntry<float> CultistFireAttackRadius = null!;

    /* Wolf attack tuning. */
    public static ConfigEntry<float> WolfAttack1Damage = null!;
    public static ConfigEntry<float> WolfAttack2Damage = null!;
    public static ConfigEntry<float> WolfAttack3Damage = null!;
    public static ConfigEntry<float> WolfAttackRadius = null!;
    public static ConfigEntry<float> WolfPushForce = null!;

    /* Ulv attack tuning. */
    public static ConfigEntry<float> UlvBiteDamage = null!;
    public static ConfigEntry<float> UlvHeavyBiteDamage = null!;
    public static ConfigEntry<float> UlvJumpAttackDamage = null!;
    public static ConfigEntry<float> UlvLeapSpeed = null!;
    public static ConfigEntry<float> UlvAttackRadius = null!;
    /// <summary>
    /// The Ulv group has the only leap setting besides the two Fenring dash speeds, and it sets no
    /// upward speed.
    /// </summary>
    public static ConfigEntry<float> UlvPushForce = null!;

    /*
     * Stamina per attack, per form. Base stamina, cut by up to a third with
     * the Unarmed skill as a weapon's is.
     */
    public static ConfigEntry<float> FenringLightClawStamina = null!;
    public static ConfigEntry<float> FenringHeavyClawStamina = null!;
    public static ConfigEntry<float> FenringJumpAttackStamina = null!;
    public static ConfigEntry<float> CultistClawStamina = null!;
    public static ConfigEntry<float> CultistDoubleClawStamina = null!;
    public static ConfigEntry<float> WolfAttack1Stamina = null!;
    public static ConfigEntry<float> WolfAttack2Stamina = null!;
    public static ConfigEntry<float> WolfAttack3Stamina = null!;
    public static ConfigEntry<float> UlvBiteStamina = null!;
    public static ConfigEntry<float> UlvHeavyBiteStamina = null!;
    /// <summary>
    /// Each stamina entry sits in the same config section as the damage entry for the same attack,
    /// and they are bound after every damage entry in Bind.
    /// </summary>
    public static ConfigEntry<float> UlvJumpAttackStamina = null!;

    /* Adrenaline granted for hits while in any Fenrir form. */
    public static ConfigEntry<float> FormAdrenalineMultiplier = null!;

    /*
     * Appearance. The eyes glow in two tiers of orange: dim while no form can
     * be taken, bright while one can, and yellow only when the Cultist is
     * ready.
     */
    public static ConfigEntry<bool> ReadyMessage = null!;

    // Control whether the fenrir eyes will glow, and how strongly at night
    public static ConfigEntry<bool> EyeGlow = null!;
    public static ConfigEntry<float> EyeNightStrength = null!;
    /// <summary>
    /// Bind gives both strengths the same 0 to 3 range and checks nothing between them. The
    /// defaults keep the ready glow above the night glow, 0.9 against 0.675, but a user can set
    /// them the other way round.
    /// </summary>
    public static ConfigEntry<float> EyeReadyStrength = null!;

    /// <summary>Binds every entry. Call once, before anything reads them.</summary>
    public static void Bind(ConfigFile config)
    {
        // The identity of each entry is its section and key strings together. Renaming either one
        // binds a new entry that starts at its default, and the value saved under the old name is
        // no longer read. Every section name starts with "Fenrir - ", which keeps this race's
        // settings together apart from other sections.
        WolfFormKey = config.Bind("Fenrir - Keybinds", "Wolf Form",
            new KeyboardShortcut(KeyCode.G),
            new ConfigDescription("Transform into (or revert from) a Wolf/Ulv, tier 3+."));
        FenrirFormKey = config.Bind("Fenrir - Keybinds", "Fenrir Form",
            new KeyboardShortcut(KeyCode.H),
            new ConfigDescription("Transform into (or revert from) a Fenring/Ulv, tier 4+."));
        CultistFormKey = config.Bind("Fenrir - Keybinds", "Cultist Form",
            new KeyboardShortcut(KeyCode.J),
            new ConfigDescription("Transform into (or revert from) a Cultist, tier 6+."));
        HowlKey = config.Bind("Fenrir - Keybinds", "Howl",
            new KeyboardShortcut(KeyCode.O),
            new ConfigDescription("Howls in Fenring or Cultist form. Cosmetic only."));

        // AcceptableValueRange clamps out-of-range values. An Armor Bonus Per State of 25 in the
        // config file is read back as 20, and a value of -1 is read back as 0.
        ArmorBonusPerState = config.Bind("Fenrir - Passive Combat", "Armor Bonus Per State", 3f,
            new ConfigDescription("Flat armor added, per progression state.",
                new AcceptableValueRange<float>(0f, 20f)));
        DamageBonusPerState = config.Bind("Fenrir - Passive Combat", "Damage Bonus Per State", 5f,
            new ConfigDescription("Flat physical damage added to equipped weapons, per progression state.",
                new AcceptableValueRange<float>(0f, 20f)));
        // This range is a share from 0 to 1, not flat points. At the default of 0.1, ten
        // progression states reach the full 1.0 that the description calls its cap.
        FallDamageReductionPerState = config.Bind("Fenrir - Passive Combat",
            "Fall Damage Reduction Per State", 0.1f,
            new ConfigDescription("Fall damage reduction added per progression state, capped at 100%.",
                new AcceptableValueRange<float>(0f, 1f)));
        // At the default 0.03 per state, four states add 0.12 to the multiplier. The range ceiling
        // of 0.2 per state caps how fast the bonus can grow.
        SpeedBonusPerState = config.Bind("Fenrir - Passive Combat", "Speed Bonus Per State", 0.03f,
            new ConfigDescription("Move speed multiplier added, per progression state.",
                new AcceptableValueRange<float>(0f, 0.2f)));
        JumpBonusPerState = config.Bind("Fenrir - Passive Combat", "Jump Bonus Per State", 0.03f,
            new ConfigDescription("Jump height multiplier added, per progression state.",
                new AcceptableValueRange<float>(0f, 0.2f)));
        // The range allows 0, which sets no seconds of forced human form after a sunrise
        // reversion.
        SunSicknessDuration = config.Bind("Fenrir - Passive Combat", "Sun Sickness Duration", 60f,
            new ConfigDescription("Seconds of forced human form after being reverted by sunrise.",
                new AcceptableValueRange<float>(0f, 300f)));

        // Unlike most float ranges in this method, this one does not start at 0. Any radius under
        // 10 meters is clamped up to 10, so the senses can't be configured away through this
        // entry.
        SensesRadius = config.Bind("Fenrir - Superhuman Senses", "Detection Radius", 100f,
            new ConfigDescription(
                "Meters within which nearby creatures glow green while you are in any form. "
                + "The light itself follows the Aswid's Marker Light settings.",
                new AcceptableValueRange<float>(10f, 300f)));

        // Form buffs need a relog: the buff is computed when a form is taken
        // and not recalculated mid form.
        BindNote(config, "Fenrir - Form Buffs", "Note: these values need a relog to take effect.");
        // The note is bound just before this entry and into the same section string, so it appears
        // among the form buff entries it describes.
        FullFormSpeedBonus = config.Bind("Fenrir - Form Buffs", "Fenring And Cultist Speed Bonus", 0.5f,
            new ConfigDescription("Speed multiplier bonus while in Fenring or Cultist form. 0.5 = 50% faster.",
                new AcceptableValueRange<float>(0f, 3f)));
        FullFormJumpBonus = config.Bind("Fenrir - Form Buffs", "Full Form Jump Bonus", 1.0f,
            new ConfigDescription("Jump multiplier bonus while in Fenring or Cultist form.",
                new AcceptableValueRange<float>(0f, 3f)));
        // At the top of the range, 1 means immune, as the description says. The Wolf and Ulv
        // counterpart below uses the same 0 to 1 range but defaults to half that, 0.5.
        FullFormFallDamageReduction = config.Bind("Fenrir - Form Buffs",
            "Full Form Fall Damage Reduction", 1.0f,
            new ConfigDescription("Fall damage reduction while in Fenring or Cultist form (1 = immune).",
                new AcceptableValueRange<float>(0f, 1f)));
        WolfFormSpeedBonus = config.Bind("Fenrir - Form Buffs", "Wolf Speed Bonus", 0.5f,
            new ConfigDescription("Speed multiplier bonus while in Wolf form, the G form before Moder.",
                new AcceptableValueRange<float>(0f, 3f)));
        // By default, Ulv at 1.0 doubles the 0.5 bonus of the Wolf and of the Fenring and Cultist.
        // All three share the 0 to 3 range, so any form can be made the fastest.
        UlvFormSpeedBonus = config.Bind("Fenrir - Form Buffs", "Ulv Speed Bonus", 1.0f,
            new ConfigDescription(
                "Speed multiplier bonus while in Ulv form. The fastest form by default: the one to travel in.",
                new AcceptableValueRange<float>(0f, 3f)));
        // The 0.9 ceiling means this entry can't make the Fenring immune. Using the description's
        // meaning, a 100 damage hit becomes 70 at the default and 10 at the cap.
        FenringDamageReduction = config.Bind("Fenrir - Form Buffs", "Fenring Damage Reduction", 0.3f,
            new ConfigDescription(
                "Share of every hit the Fenring shrugs off. 0.3 = 30% less damage taken.",
                new AcceptableValueRange<float>(0f, 0.9f)));
        // The range goes up to 2, so following the description, a 100 damage hit on the Cultist
        // lands as 125 at the default and as 300 at the ceiling.
        CultistExtraDamageTaken = config.Bind("Fenrir - Form Buffs", "Cultist Extra Damage Taken", 0.25f,
            new ConfigDescription(
                "How much harder hits land on the Cultist. 0.25 = 25% more damage taken.",
                new AcceptableValueRange<float>(0f, 2f)));
        WolfFormFallDamageReduction = config.Bind("Fenrir - Form Buffs",
            "Wolf Form Fall Damage Reduction", 0.5f,
            new ConfigDescription("Fall damage reduction while in Wolf or Ulv form.",
                new AcceptableValueRange<float>(0f, 1f)));
        // The range starts at 1, not 0. Clamping lifts anything lower to 1, so this multiplier
        // can't slow regeneration below its untransformed rate.
        FormStaminaRegenMultiplier = config.Bind("Fenrir - Form Buffs",
            "Stamina Regen Multiplier", 1.3f,
            new ConfigDescription("Stamina regen multiplier in any transformed state.",
                new AcceptableValueRange<float>(1f, 5f)));
        FormStaminaDrainReduction = config.Bind("Fenrir - Form Buffs",
            "Stamina Drain Reduction", 0.2f,
            new ConfigDescription("Reduction to running stamina drain in any transformed state.",
                new AcceptableValueRange<float>(0f, 1f)));

        // The default heavy claw, at 110, out-damages the light claw at 60 and the leap at 95. All
        // three Fenring damage entries share the 0 to 500 range, wider than the 0 to 300 that Bind
        // gives the Wolf and Ulv damage entries.
        FenringHeavyClawDamage = config.Bind("Fenrir - Fenring Attacks", "Heavy Claw Damage", 110f,
            new ConfigDescription("Base damage of the heavy claw (Right Mouse), before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 500f)));
        FenringLightClawDamage = config.Bind("Fenrir - Fenring Attacks", "Light Claw Damage", 60f,
            new ConfigDescription("Base damage of the light claw (Left Mouse), before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 500f)));
        FenringJumpAttackDamage = config.Bind("Fenrir - Fenring Attacks", "Jump Attack Damage", 95f,
            new ConfigDescription(
                "Base damage of the leaping attack (Middle Mouse), before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 500f)));
        // The forward speed of 31.5 and the upward speed of 13.1 are separate entries with
        // separate ranges. Changing one leaves the leap's other component as it was.
        FenringJumpDashSpeed = config.Bind("Fenrir - Fenring Attacks", "Jump Dash Speed", 31.5f,
            new ConfigDescription("Forward speed during the leap.",
                new AcceptableValueRange<float>(0f, 60f)));
        FenringJumpDashUpwardSpeed = config.Bind("Fenrir - Fenring Attacks", "Jump Dash Upward Speed", 13.1f,
            new ConfigDescription("Upward speed during the first half of the leap.",
                new AcceptableValueRange<float>(0f, 30f)));
        // The Wolf and Ulv sections below also use the key "Attack Radius", and all three use
        // "Push Force". Because each sits under a different section string, they remain separate
        // entries with separate values.
        FenringAttackRadius = config.Bind("Fenrir - Fenring Attacks", "Attack Radius", 2.5f,
            new ConfigDescription("Hit-sweep radius for all three attacks.",
                new AcceptableValueRange<float>(1f, 10f)));
        FenringPushForce = config.Bind("Fenrir - Fenring Attacks", "Push Force", 30f,
            new ConfigDescription("Knockback applied on a hit.",
                new AcceptableValueRange<float>(0f, 100f)));

        CultistClawDamage = config.Bind("Fenrir - Cultist Attacks", "Claw Damage", 85f,
            new ConfigDescription(
                "Base damage of the single claw (Left Mouse), before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 500f)));
        // By its description, each of the two swipes deals 60% of this value. At the default of
        // 140 that is 84 per swipe and 168 if both land, against 85 for the single claw.
        CultistDoubleClawDamage = config.Bind("Fenrir - Cultist Attacks", "Double Claw Damage", 140f,
            new ConfigDescription(
                "Base damage of the double claw (Middle Mouse), before the Unarmed skill bonus. "
                + "Each of its two swipes deals 60% of it.",
                new AcceptableValueRange<float>(0f, 500f)));
        // This radius covers the two claw attacks only. The fire breath takes its reach from
        // CultistFireAttackRadius, whose own range runs up to 15.
        CultistAttackRadius = config.Bind("Fenrir - Cultist Attacks", "Claw Attack Radius", 2.5f,
            new ConfigDescription("Hit-sweep radius for both claw attacks.",
                new AcceptableValueRange<float>(1f, 10f)));
        CultistPushForce = config.Bind("Fenrir - Cultist Attacks", "Claw Push Force", 30f,
            new ConfigDescription("Knockback applied by a claw hit.",
                new AcceptableValueRange<float>(0f, 100f)));
        // At one tick every 0.2 seconds, the default of 20 per tick comes to 100 fire damage per
        // second of channeling, before skill scaling.
        CultistFireDamagePerTick = config.Bind("Fenrir - Cultist Attacks", "Fire Damage Per Tick", 20f,
            new ConfigDescription(
                "Fire damage per 0.2s tick while channeling (Right Mouse held), "
                + "before the Elemental Magic skill bonus.",
                new AcceptableValueRange<float>(0f, 100f)));
        // At the default of 12.5 Eitr per second, each 0.2-second tick costs 2.5 Eitr.
        CultistFireEitrDrainPerSecond = config.Bind("Fenrir - Cultist Attacks",
            "Fire Eitr Drain Per Second", 12.5f,
            new ConfigDescription("Eitr spent per second while channeling fire.",
                new AcceptableValueRange<float>(0f, 100f)));
        // Per the descriptions, this is added to each tick. At Elemental Magic 20 with the default
        // of 0.5, a tick deals 20 + 10 = 30, or 150 per second.
        CultistFireMagicSkillScaling = config.Bind("Fenrir - Cultist Attacks",
            "Fire Magic Skill Scaling", 0.5f,
            new ConfigDescription("Extra fire damage per tick, per point of Elemental Magic skill.",
                new AcceptableValueRange<float>(0f, 5f)));
        CultistFireAttackRadius = config.Bind("Fenrir - Cultist Attacks", "Fire Attack Radius", 3f,
            new ConfigDescription("Hit-sweep radius for the fire breath.",
                new AcceptableValueRange<float>(1f, 15f)));

        // The Wolf damage defaults climb 40, 60, 80 across its three attacks, the same figures
        // Bind gives the Ulv's bite, heavy bite and leap.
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
            new ConfigDescription(
                "Base damage of the leaping Middle Mouse attack, before the Unarmed skill bonus.",
                new AcceptableValueRange<float>(0f, 300f)));
        // This leap speed has a range of 0 to 40, narrower than the Fenring's 0 to 60 dash speed
        // range.
        UlvLeapSpeed = config.Bind("Fenrir - Ulv Attacks", "Leap Speed", 18f,
            new ConfigDescription("Forward speed during the leap attack.",
                new AcceptableValueRange<float>(0f, 40f)));
        UlvAttackRadius = config.Bind("Fenrir - Ulv Attacks", "Attack Radius", 2f,
            new ConfigDescription("Hit-sweep radius for all three attacks.",
                new AcceptableValueRange<float>(1f, 10f)));
        UlvPushForce = config.Bind("Fenrir - Ulv Attacks", "Push Force", 25f,
            new ConfigDescription("Knockback applied on a hit.",
                new AcceptableValueRange<float>(0f, 100f)));

        // This entry is bound here, after the attack entries, but it carries the Form Buffs
        // section string, so it belongs with the other form buffs. Following the description, a
        // hit that would give 1 adrenaline bare-handed gives 1.5 at the default, and 0 gives none.
        FormAdrenalineMultiplier = config.Bind("Fenrir - Form Buffs", "Form Adrenaline Multiplier", 1.5f,
            new ConfigDescription(
                "Adrenaline per form hit, times the bare-handed amount, in any Fenrir form.",
                new AcceptableValueRange<float>(0f, 5f)));

        // Following the description, a cut of up to a third takes the default of 6 down to as
        // little as 4. The Fenring leap's 16 falls to about 10.7 at full Unarmed skill.
        FenringLightClawStamina = config.Bind("Fenrir - Fenring Attacks", "Light Claw Stamina", 6f,
            new ConfigDescription(
                "Stamina for the light claw (Left Mouse). Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        FenringHeavyClawStamina = config.Bind("Fenrir - Fenring Attacks", "Heavy Claw Stamina", 10f,
            new ConfigDescription(
                "Stamina for the heavy claw (Right Mouse). Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        FenringJumpAttackStamina = config.Bind("Fenrir - Fenring Attacks", "Jump Attack Stamina", 16f,
            new ConfigDescription(
                "Stamina for the leaping attack (Middle Mouse). Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        // Every stamina entry shares the range of 0 to 50. The Cultist's fire breath has no entry
        // here because it spends Eitr through CultistFireEitrDrainPerSecond instead.
        CultistClawStamina = config.Bind("Fenrir - Cultist Attacks", "Claw Stamina", 6f,
            new ConfigDescription(
                "Stamina for the single claw (Left Mouse). Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        CultistDoubleClawStamina = config.Bind("Fenrir - Cultist Attacks", "Double Claw Stamina", 12f,
            new ConfigDescription(
                "Stamina for the double claw (Middle Mouse). Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        WolfAttack1Stamina = config.Bind("Fenrir - Wolf Attacks", "Attack 1 Stamina", 4f,
            new ConfigDescription(
                "Stamina for the Left Mouse attack. Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        WolfAttack2Stamina = config.Bind("Fenrir - Wolf Attacks", "Attack 2 Stamina", 6f,
            new ConfigDescription(
                "Stamina for the Right Mouse attack. Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        WolfAttack3Stamina = config.Bind("Fenrir - Wolf Attacks", "Attack 3 Stamina", 10f,
            new ConfigDescription(
                "Stamina for the Middle Mouse attack. Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        UlvBiteStamina = config.Bind("Fenrir - Ulv Attacks", "Bite Stamina", 5f,
            new ConfigDescription(
                "Stamina for the Left Mouse bite. Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        UlvHeavyBiteStamina = config.Bind("Fenrir - Ulv Attacks", "Heavy Bite Stamina", 8f,
            new ConfigDescription(
                "Stamina for the Right Mouse bite. Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));
        UlvJumpAttackStamina = config.Bind("Fenrir - Ulv Attacks", "Jump Attack Stamina", 14f,
            new ConfigDescription(
                "Stamina for the leaping Middle Mouse attack. Base stamina, cut by up to a third "
                + "with the Unarmed skill as a weapon's is. 0 makes it free.",
                new AcceptableValueRange<float>(0f, 50f)));

        // Boolean entries such as this one carry no AcceptableValueRange, since true and false are
        // their only values.
        ReadyMessage = config.Bind("Fenrir - Appearance", "Ready Message", true,
            new ConfigDescription(
                "Shows \"<form> is Ready!\" when a form's cooldown ends. "
                + "The eyes say the same thing; turn this off if they are enough."));
        // Per its description, turning this off hides the glow on every Fenrir the player sees,
        // not only their own.
        EyeGlow = config.Bind("Fenrir - Appearance", "Eye Glow", true,
            new ConfigDescription(
                "Fenrir eyes glow at night in the Fenring's own orange: faint while no form "
                + "can be taken, bright when one can, yellow when the Cultist is back from "
                + "its cooldown. Off hides them on every Fenrir you see."));
        // The range allows 0, which by this entry's meaning gives no glow at night while no form
        // is ready, even with Eye Glow left on.
        EyeNightStrength = config.Bind("Fenrir - Appearance", "Eye Night Strength", 0.675f,
            new ConfigDescription("Glow at night while no form is ready.",
                new AcceptableValueRange<float>(0f, 3f)));
        EyeReadyStrength = config.Bind("Fenrir - Appearance", "Eye Ready Strength", 0.9f,
            new ConfigDescription("Glow at night while a form is ready.",
                new AcceptableValueRange<float>(0f, 3f)));
    }

    /// <summary>A line of text for the configuration manager to show.</summary>
    private static void BindNote(ConfigFile config, string section, string text)
    {
        // The note text itself is used as the entry's key, so it is written to the config file as
        // a false boolean setting. The attributes mark it read-only with no default button and an
        // Order of 100. DrawNothing as its drawer means the configuration manager shows only the
        // key text and no editor. The returned entry is not kept, since nothing reads its value.
        config.Bind(section, text, false,
            new ConfigDescription("", null, new ConfigurationManagerAttributes
            {
                Order = 100,
                CustomDrawer = DrawNothing,
                HideDefaultButton = true,
                ReadOnly = true,
            }));
    }

    /// <summary>
    /// This takes the ConfigEntryBase that a custom drawer receives and draws nothing for it, so a
    /// note bound through BindNote shows no value control.
    /// </summary>
    private static void DrawNothing(ConfigEntryBase entry)
    {
    }
}

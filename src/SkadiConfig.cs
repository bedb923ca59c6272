/*
 * Binds every tunable for the frost powers to the BepInEx config file: rebindable keyboard
 * shortcuts, Cold Spell and Frost Aura numbers, Elemental Magic skill gain, the passive frost
 * bonus, dragon model scales, dragon attack values, and per-form flight and timing groups.
 * Everything is exposed as public static ConfigEntry fields, or FormFlight and FormTiming objects
 * holding them, that stay null until Bind runs. Bind must therefore be called once with a
 * ConfigFile before any other code reads them. BindFlight and BindTiming share one Order counter
 * passed by reference, and OrderedDesc and KeyDesc attach that Order so the Configuration Manager
 * shows entries in bind sequence.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim
{
    // Every balance number and keybind Skadi's boss powers read at runtime, bound from the
    // config file so the whole system can be tuned with no rebuild.
    public static class SkadiConfig
    {
        // ---- Keybinds -----------------------------------------------------
        // Centralised here rather than left as literal KeyCodes so every dragon attack is
        // rebindable from the BepInEx Configuration Manager instead of being baked into the
        // input handler.

        // Dragon (Drake/Moder/Fader) attacks
        public static ConfigEntry<KeyboardShortcut> PrimaryAttackKey;   // bite/claw, any form
        /// <summary>
        /// Defaults to the same middle mouse button as BreathAttackKey; the two are told apart only
        /// by form in their descriptions, human form for this one and Moder or Skeleton Dragon for
        /// the breath, and rebinding one leaves the other unchanged.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ColdSpellKey;       // human form Cold Spell (tier 2+)
        public static ConfigEntry<KeyboardShortcut> BreathAttackKey;    // Moder/Fader breath/barrage
        /// <summary>
        /// SpinAttackKey and FlightToggleKey both default to the right mouse button; per their
        /// descriptions the spin is Skeleton Dragon only, while flight is Drake or Moder only.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> SpinAttackKey;      // Fader 360 spin

        // Dragon flight + form transformation
        public static ConfigEntry<KeyboardShortcut> FlightToggleKey;    // take off / land in Drake or Moder
        /// <summary>
        /// Each form key both enters and leaves its form, per the bound description; the tier named
        /// there (3+, 5+, 8) is stated in text only and is not enforced by anything in this class.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> DrakeFormKey;       // transform into / revert from the Drake
        public static ConfigEntry<KeyboardShortcut> ModerFormKey;       // ... Moder
        public static ConfigEntry<KeyboardShortcut> FaderFormKey;       // ... the Skeleton Dragon

        // ---- Cold Spell ---------------------------------------------------

        public static ConfigEntry<float> SpellStaminaCost;
        /// <summary>
        /// Only one of SpellCooldown and ImprovedSpellCooldown applies at a time, per their
        /// descriptions: 1.5 s before the tier 6 improved cast unlocks and 4.0 s after, trading
        /// cast rate for the shard burst.
        /// </summary>
        public static ConfigEntry<float> SpellCooldown;
        public static ConfigEntry<float> ImprovedSpellCooldown;

        /// <summary>
        /// Per the descriptions, one normal cast deals SpellBaseDamage plus SpellDamagePerState
        /// times the progression state (0 to 8): with the defaults, state 0 gives 15 and state 8
        /// gives 15 + 8 × 8 = 79.
        /// </summary>
        public static ConfigEntry<float> SpellBaseDamage;
        public static ConfigEntry<float> SpellDamagePerState;
        /// <summary>
        /// ImprovedSpellShards and ImprovedSpellDamageBudget split one improved cast: the budget
        /// multiplies a normal cast and the total is divided across the shards, so at state 6 the
        /// defaults give (15 + 48) × 1.6 = 100.8 in total, about 10.08 per shard over 10 shards.
        /// </summary>
        public static ConfigEntry<int> ImprovedSpellShards;
        public static ConfigEntry<float> ImprovedSpellDamageBudget;

        // ---- Frost Aura ---------------------------------------------------

        public static ConfigEntry<float> AuraRadius;
        /// <summary>
        /// Every enemy within AuraRadius takes AuraDamagePerTick once per AuraTickInterval, so the
        /// defaults deal 10 damage per second to each enemy within 3 m; halving the interval to 0.5
        /// s doubles that to 20 per second.
        /// </summary>
        public static ConfigEntry<float> AuraDamagePerTick;
        public static ConfigEntry<float> AuraTickInterval;

        // ---- Elemental Magic skill ---------------------------------------
        //
        // Casting is what levels Elemental Magic - the Cold Spell, the Frost Aura's ticks,
        // and all three dragon breaths count as one skill.
        public static ConfigEntry<float> MagicSkillGainPerCast;
        /// <summary>
        /// AuraSkillGainPerTick is earned once per tick that hit anyone, not once per enemy; at the
        /// default 0.1 with a 1 s tick, ten seconds of aura contact equal one connecting cast at
        /// the default MagicSkillGainPerCast of 1.
        /// </summary>
        public static ConfigEntry<float> AuraSkillGainPerTick;

        // ---- Passive combat bonuses ---------------------------------------

        public static ConfigEntry<float> BonusFrostDamagePerState;

        // ---- Dragon form appearance --------------------------------------
        //
        // Model scale applied while each dragon form is active.
        public static ConfigEntry<float> DrakeScale;
        /// <summary>
        /// Scales are plain multipliers bounded to 0.1–2; at the defaults the Drake is drawn at
        /// 0.9, Moder at 0.5 and the Skeleton Dragon at 0.55 of its model size.
        /// </summary>
        public static ConfigEntry<float> ModerScale;
        public static ConfigEntry<float> FaderScale;

        // ---- Dragon form attacks (bite/claw, breath, spin) ---------------
        public static ConfigEntry<float> FormAttackCooldown;
        /// <summary>
        /// StaminaPerProjectile and MaxVolleyStamina together price a volley as shard count times
        /// the per-shard cost, capped at the ceiling: the 60-shard breath would cost 60 × 1.5 = 90
        /// at the defaults, so the 85 cap keeps it castable, while a 10-shard volley costs 15.
        /// </summary>
        public static ConfigEntry<float> StaminaPerProjectile;
        public static ConfigEntry<float> MaxVolleyStamina;
        /// <summary>
        /// MeleeRadius is shared by the Moder and Fader bite/claw sweeps; the spin uses its own
        /// FaderSpinRadius (default 5 m) and FaderSpinDamage instead.
        /// </summary>
        public static ConfigEntry<float> MeleeRadius;
        public static ConfigEntry<float> ModerMeleeDamage;
        public static ConfigEntry<float> FaderMeleeDamage;
        public static ConfigEntry<float> FaderSpinDamage;
        public static ConfigEntry<float> FaderSpinRadius;

        // ---- Dragon forms -------------------------------------------------
        //
        // The Drake and Moder share the same set of flight numbers and encumbrance choice,
        // so one class holds them for each form.
        public class FormFlight
        {
            /// <summary>
            /// Speeds are in m/s except TurnSpeed, which is in degrees per second; per the bound
            /// descriptions GlideSpeed applies with no key held, BoostSpeed with W, SprintSpeed
            /// with W and Shift, ReverseSpeed with S, and LiftoffSpeed out of water costs no
            /// stamina.
            /// </summary>
            public ConfigEntry<float> TurnSpeed;
            public ConfigEntry<float> GlideSpeed;
            public ConfigEntry<float> BoostSpeed;
            public ConfigEntry<float> SprintSpeed;
            public ConfigEntry<float> ReverseSpeed;
            public ConfigEntry<float> LiftoffSpeed;
            public ConfigEntry<float> HoverSeconds;
            /// <summary>
            /// PoweredStaminaPerSecond is charged while W or S is held and SprintStaminaPerSecond
            /// is added on top when sprinting; with Encumbered set to Allowed both rise by
            /// EncumberedExtraCost, so Moder's defaults of 3 and 15 become 3.75 and 18.75 per
            /// second while overloaded.
            /// </summary>
            public ConfigEntry<float> PoweredStaminaPerSecond;
            public ConfigEntry<float> SprintStaminaPerSecond;
            public ConfigEntry<AswidConfig.EncumberedMode> Encumbered;
            public ConfigEntry<float> EncumberedExtraCost;
        }

        /// <summary>
        /// Timing values per form; unlike FormFlight this is also bound for the Skeleton Dragon,
        /// which gets no flight group here.
        /// </summary>
        public class FormTiming
        {
            /// <summary>
            /// MaxDuration and Cooldown use -1 for following the boss tiers and 0 for none, which
            /// is why their ranges start at -1; DurationPerState adds only when MaxDuration is
            /// above 0, so 120 s plus 10 s per state gives 160 s at state 4.
            /// </summary>
            public ConfigEntry<float> MaxDuration;
            public ConfigEntry<float> DurationPerState;
            public ConfigEntry<float> Cooldown;
        }

        /// <summary>
        /// These groups are null until Bind runs; DrakeFlight and ModerFlight hold separate
        /// entries, so tuning one form never changes the other.
        /// </summary>
        public static FormFlight DrakeFlight;
        public static FormFlight ModerFlight;
        public static FormTiming DrakeTiming;
        public static FormTiming ModerTiming;
        public static FormTiming FaderTiming;

        /// <summary>
        /// Binds every entry in a fixed sequence, and the keybind and dragon form groups count
        /// their Order values down from local starting points, so reordering calls here reorders
        /// how the Configuration Manager lists them. Sections and keys name the saved entries, so
        /// renaming either one starts a fresh entry at its default and leaves the old saved value
        /// unused.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Dragon attack keybinds, given descending Order values so the Configuration
            // Manager lists them in this sequence.
            int keyOrder = 8;
            // keyOrder starts at 8 for the eight keybinds and is post-decremented, so
            // PrimaryAttackKey gets Order 8 and FaderFormKey gets Order 1.
            PrimaryAttackKey = config.Bind("Skadi - Keybinds", "Dragon Primary Attack",
                new KeyboardShortcut(KeyCode.Mouse0), KeyDesc("Bite/claw attack in any dragon form.", keyOrder--));
            ColdSpellKey = config.Bind("Skadi - Keybinds", "Cold Spell Cast",
                new KeyboardShortcut(KeyCode.Mouse2), KeyDesc("Casts the Cold Spell in human form, tier 2+ (Eikthyr).", keyOrder--));
            BreathAttackKey = config.Bind("Skadi - Keybinds", "Dragon Breath Attack",
                new KeyboardShortcut(KeyCode.Mouse2), KeyDesc("Ranged breath/barrage attack in Moder and Skeleton Dragon form.", keyOrder--));
            SpinAttackKey = config.Bind("Skadi - Keybinds", "Fader Spin Attack",
                new KeyboardShortcut(KeyCode.Mouse1), KeyDesc("360-degree spin attack, Skeleton Dragon form only.", keyOrder--));

            // Flight + form transformation keybinds.
            FlightToggleKey = config.Bind("Skadi - Keybinds", "Flight Toggle",
                new KeyboardShortcut(KeyCode.Mouse1), KeyDesc("Takes off or lands while in Drake or Moder form.", keyOrder--));
            DrakeFormKey = config.Bind("Skadi - Keybinds", "Drake Form",
                new KeyboardShortcut(KeyCode.G), KeyDesc("Transform into (or revert from) the Drake, tier 3+.", keyOrder--));
            ModerFormKey = config.Bind("Skadi - Keybinds", "Moder Form",
                new KeyboardShortcut(KeyCode.H), KeyDesc("Transform into (or revert from) Moder, tier 5+.", keyOrder--));
            FaderFormKey = config.Bind("Skadi - Keybinds", "Fader Form",
                new KeyboardShortcut(KeyCode.J), KeyDesc("Transform into (or revert from) the Skeleton Dragon, tier 8.", keyOrder--));

            // The bonus scales linearly with progression state: the default of 2 per state adds
            // nothing at state 0 and 16 extra frost damage per hit at state 8.
            BonusFrostDamagePerState = config.Bind("Skadi - Passive Combat", "Bonus Frost Damage Per State",
                2f, new ConfigDescription("Flat frost damage added to every hit the player lands, multiplied by the current progression state.",
                    new AcceptableValueRange<float>(0f, 10f)));

            // ---- Cold Spell ----

            SpellStaminaCost = config.Bind("Skadi - Cold Spell", "Stamina Cost",
                20f, new ConfigDescription("Stamina spent per cast.",
                    new AcceptableValueRange<float>(0f, 100f)));
            SpellCooldown = config.Bind("Skadi - Cold Spell", "Cooldown",
                1.5f, new ConfigDescription("Seconds between casts before the improved (tier 6+) cast unlocks.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            ImprovedSpellCooldown = config.Bind("Skadi - Cold Spell", "Improved Cooldown",
                4.0f, new ConfigDescription(
                    "Seconds between casts once the improved cast unlocks (tier 6+) - a burst rather than rapid-fire.",
                    new AcceptableValueRange<float>(0.1f, 15f)));
            SpellBaseDamage = config.Bind("Skadi - Cold Spell", "Base Damage",
                15f, new ConfigDescription("Frost damage at progression state 0, before the per-state bonus.",
                    new AcceptableValueRange<float>(0f, 200f)));
            SpellDamagePerState = config.Bind("Skadi - Cold Spell", "Damage Per Progression State",
                8f, new ConfigDescription("Extra frost damage added per boss progression state (0-8).",
                    new AcceptableValueRange<float>(0f, 50f)));
            // The 1–30 range keeps the shard count from being set to 0.
            ImprovedSpellShards = config.Bind("Skadi - Cold Spell", "Improved Shard Count",
                10, new ConfigDescription("Number of shards the improved (tier 6+) cast splits into.",
                    new AcceptableValueRange<int>(1, 30)));
            ImprovedSpellDamageBudget = config.Bind("Skadi - Cold Spell", "Improved Damage Budget",
                1.6f, new ConfigDescription(
                    "Total damage of an improved cast, as a multiple of one normal cast, before it is split across shards.",
                    new AcceptableValueRange<float>(0.5f, 5f)));

            // ---- Frost Aura ----

            AuraRadius = config.Bind("Skadi - Frost Aura", "Radius",
                3f, new ConfigDescription("Meters from the player that the tier 7+ aura damages.",
                    new AcceptableValueRange<float>(1f, 15f)));
            AuraDamagePerTick = config.Bind("Skadi - Frost Aura", "Damage Per Tick",
                10f, new ConfigDescription("Frost damage dealt to every enemy in range, once per tick.",
                    new AcceptableValueRange<float>(0f, 50f)));
            AuraTickInterval = config.Bind("Skadi - Frost Aura", "Tick Interval",
                1f, new ConfigDescription("Seconds between aura damage ticks.",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            // ---- Elemental Magic skill ----

            MagicSkillGainPerCast = config.Bind("Skadi - Elemental Magic Skill", "Gain Per Cast",
                1f, new ConfigDescription(
                    "Elemental Magic experience for one cast that connects - the Cold Spell and all three "
                    + "dragon breaths. Split across the projectiles a cast throws, so a ten-shard burst is "
                    + "worth the same as one shard. Nothing is earned by a shot that hits no one. 0 turns "
                    + "spell experience off.",
                    new AcceptableValueRange<float>(0f, 5f)));
            AuraSkillGainPerTick = config.Bind("Skadi - Elemental Magic Skill", "Aura Gain Per Tick",
                0.1f, new ConfigDescription(
                    "Elemental Magic experience for one Frost Aura tick that burned at least one enemy - once "
                    + "per tick, not once per enemy. Deliberately a fraction of a cast: the aura ticks every "
                    + "second on its own. 0 turns aura experience off.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // ---- Dragon form appearance ----

            DrakeScale = config.Bind("Skadi - Dragon Form Scale", "Drake Scale",
                0.9f, new ConfigDescription("Model scale while transformed into the Drake (tier 3-4).",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            ModerScale = config.Bind("Skadi - Dragon Form Scale", "Moder Scale",
                0.5f, new ConfigDescription("Model scale while transformed into Moder (tier 5-7).",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            FaderScale = config.Bind("Skadi - Dragon Form Scale", "Fader Scale",
                0.55f, new ConfigDescription("Model scale while transformed into the Skeleton Dragon (tier 8).",
                    new AcceptableValueRange<float>(0.1f, 2f)));

            // ---- Dragon form attacks ----

            FormAttackCooldown = config.Bind("Skadi - Dragon Form Attacks", "Attack Cooldown",
                3f, new ConfigDescription("Seconds between attacks in any dragon form.",
                    new AcceptableValueRange<float>(0.5f, 15f)));
            StaminaPerProjectile = config.Bind("Skadi - Dragon Form Attacks", "Stamina Per Projectile",
                1.5f, new ConfigDescription("Stamina charged per shard/projectile in a ranged volley.",
                    new AcceptableValueRange<float>(0f, 10f)));
            MaxVolleyStamina = config.Bind("Skadi - Dragon Form Attacks", "Max Volley Stamina",
                85f, new ConfigDescription(
                    "Stamina ceiling for a single volley, so the widest breath (60 shards) stays castable.",
                    new AcceptableValueRange<float>(0f, 300f)));
            MeleeRadius = config.Bind("Skadi - Dragon Form Attacks", "Melee Radius",
                3f, new ConfigDescription("Hit-sweep radius for bite/claw attacks (Moder and Fader).",
                    new AcceptableValueRange<float>(1f, 15f)));
            ModerMeleeDamage = config.Bind("Skadi - Dragon Form Attacks", "Moder Melee Damage",
                90f, new ConfigDescription("Base damage of Moder's bite/claw attacks, before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 500f)));
            FaderMeleeDamage = config.Bind("Skadi - Dragon Form Attacks", "Fader Melee Damage",
                120f, new ConfigDescription("Base damage of the Skeleton Dragon's bite/claw attacks, before the Unarmed skill bonus.",
                    new AcceptableValueRange<float>(0f, 500f)));
            FaderSpinDamage = config.Bind("Skadi - Dragon Form Attacks", "Fader Spin Damage",
                100f, new ConfigDescription("Base damage of the Skeleton Dragon's 360-degree spin attack.",
                    new AcceptableValueRange<float>(0f, 500f)));
            FaderSpinRadius = config.Bind("Skadi - Dragon Form Attacks", "Fader Spin Radius",
                5f, new ConfigDescription("Hit-sweep radius for the Skeleton Dragon's spin attack.",
                    new AcceptableValueRange<float>(1f, 15f)));

            // The Configuration Manager sorts alphabetically by default, so the dragon form
            // entries are pinned in this sequence with the manager's Order attribute.
            int order = 1000;
            // order starts at 1000; each BindFlight call uses 11 values and each BindTiming call
            // uses 3, so Drake flight takes 1000–990, Drake timing 989–987, Moder flight 986–976,
            // Moder timing 975–973 and Fader timing 972–970.
            DrakeFlight = BindFlight(config, "Skadi - Dragon Forms", "Drake", ref order,
                turn: 180f, glide: 6f, boost: 14f, sprint: 26f, reverse: 8f, liftoff: 9f, hover: 3f,
                powered: 0f, sprintCost: 10f, encumbered: AswidConfig.EncumberedMode.Blocked, extraCost: 0.25f);
            DrakeTiming = BindTiming(config, "Skadi - Dragon Forms", "Drake", ref order);
            // Compared with the Drake, Moder's defaults turn slower (80 against 180 degrees per
            // second) but hover longer (8 against 3 s). They also charge 3 stamina per second for
            // powered flight, where the Drake's 0 makes it free, and allow flight while
            // encumbered, where the Drake is Blocked.
            ModerFlight = BindFlight(config, "Skadi - Dragon Forms", "Moder", ref order,
                turn: 80f, glide: 5f, boost: 10f, sprint: 18f, reverse: 6f, liftoff: 9f, hover: 8f,
                powered: 3f, sprintCost: 15f, encumbered: AswidConfig.EncumberedMode.Allowed, extraCost: 0.25f);
            ModerTiming = BindTiming(config, "Skadi - Dragon Forms", "Moder", ref order);
            FaderTiming = BindTiming(config, "Skadi - Dragon Forms", "Fader", ref order);
        }

        // Flight numbers plus the encumbrance choice, shared by every flying dragon form.
        static FormFlight BindFlight(ConfigFile config, string section, string form, ref int order,
            float turn, float glide, float boost, float sprint, float reverse, float liftoff, float hover,
            float powered, float sprintCost, AswidConfig.EncumberedMode encumbered, float extraCost)
        {
            // Each key is the form name plus a fixed suffix, such as "Drake Turn Speed", so the
            // Drake and Moder share one section without clashing; order is post-decremented once
            // per entry, in field order.
            return new FormFlight
            {
                TurnSpeed = config.Bind(section, form + " Turn Speed", turn,
                    OrderedDesc("Degrees per second the " + form + " turns towards where you aim.",
                        new AcceptableValueRange<float>(10f, 360f), order--)),
                GlideSpeed = config.Bind(section, form + " Glide Speed", glide,
                    OrderedDesc(form + " speed while gliding with no key held, in m/s.",
                        new AcceptableValueRange<float>(0f, 30f), order--)),
                BoostSpeed = config.Bind(section, form + " Boost Speed", boost,
                    OrderedDesc(form + " speed while holding W, in m/s. Costs the flight stamina below.",
                        new AcceptableValueRange<float>(0f, 50f), order--)),
                SprintSpeed = config.Bind(section, form + " Sprint Speed", sprint,
                    OrderedDesc(form + " speed while holding W and Shift, in m/s. Costs the sprint stamina on top.",
                        new AcceptableValueRange<float>(0f, 60f), order--)),
                ReverseSpeed = config.Bind(section, form + " Reverse Speed", reverse,
                    OrderedDesc(form + " speed while holding S, in m/s. Costs the flight stamina.",
                        new AcceptableValueRange<float>(0f, 30f), order--)),
                LiftoffSpeed = config.Bind(section, form + " Liftoff Speed", liftoff,
                    OrderedDesc(form + " climb speed out of water, in m/s. Always free, so a form that touches the "
                        + "sea can still leave it.", new AcceptableValueRange<float>(0f, 30f), order--)),
                HoverSeconds = config.Bind(section, form + " Hover Seconds", hover,
                    OrderedDesc("How long the " + form + " holds its height after the last powered beat before it starts to sink.",
                        new AcceptableValueRange<float>(0f, 30f), order--)),
                PoweredStaminaPerSecond = config.Bind(section, form + " Flight Stamina Per Second", powered,
                    OrderedDesc("Stamina per second while the " + form + " holds W or S. Out of stamina, it can only glide. "
                        + "0 makes flight free.", new AcceptableValueRange<float>(0f, 60f), order--)),
                SprintStaminaPerSecond = config.Bind(section, form + " Sprint Stamina Per Second", sprintCost,
                    OrderedDesc("Extra stamina per second while the " + form + " sprints, on top of the flight cost.",
                        new AcceptableValueRange<float>(0f, 60f), order--)),
                Encumbered = config.Bind(section, form + " While Encumbered", encumbered,
                    OrderedDesc("Allowed: the " + form + " flies while you carry too much, at the extra stamina cost below. "
                        + "Blocked: it cannot take off while you are encumbered, and one that becomes encumbered in the air "
                        + "can only glide down. It still walks.", null, order--)),
                EncumberedExtraCost = config.Bind(section, form + " Encumbered Extra Stamina Cost", extraCost,
                    OrderedDesc("With 'Allowed' above: how much more the " + form + "'s flight and sprint cost while "
                        + "encumbered. 0.25 = 25% more.", new AcceptableValueRange<float>(0f, 1f), order--)),
            };
        }

        /// <summary>
        /// Binds the three timing entries with the same defaults of -1, 0 and -1 for every form, so
        /// all three forms follow the boss tiers until changed in the config file.
        /// </summary>
        static FormTiming BindTiming(ConfigFile config, string section, string form, ref int order)
        {
            return new FormTiming
            {
                MaxDuration = config.Bind(section, form + " Max Duration", -1f,
                    OrderedDesc("Seconds the " + form + " form lasts before you turn back on your own. -1 follows the boss "
                        + "tiers (see the Compendium), 0 means no limit.", new AcceptableValueRange<float>(-1f, 3600f), order--)),
                DurationPerState = config.Bind(section, form + " Duration Per State", 0f,
                    OrderedDesc("Seconds added to the " + form + "'s max duration per progression state. Only counts when "
                        + "Max Duration is above 0.", new AcceptableValueRange<float>(0f, 600f), order--)),
                Cooldown = config.Bind(section, form + " Cooldown", -1f,
                    OrderedDesc("Seconds after leaving the " + form + " form before you can take it again. -1 follows the "
                        + "boss tiers, 0 means none.", new AcceptableValueRange<float>(-1f, 3600f), order--)),
            };
        }

        static ConfigDescription OrderedDesc(string description, AcceptableValueBase range, int order)
        {
            // Wraps a range and an Order into one description; a null range, as the enum
            // Encumbered entry passes, leaves the value constrained only by its type.
            return new ConfigDescription(description, range, new ConfigurationManagerAttributes { Order = order });
        }

        // A range-less description purely to carry the Order attribute the Configuration
        // Manager sorts by.
        static ConfigDescription KeyDesc(string description, int order)
        {
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order });
        }
    }
}

/*
 * Declares the Aswid race's settings as static BepInEx config entries and registers each one with
 * a ConfigFile, giving it a section, a key, a default, a description and, where one is given, an
 * accepted range or list. Bind is the only public entry point. It fills the keybind, combat, form,
 * aura, senses, eclipse, devour and domination entries itself, then calls BindEyes and BindClaws
 * for the cosmetic ones. Every field stays null until Bind has run, so Bind must be called before
 * any code reads the fields. The fields are public and static, so every reader shares the same
 * entries and sees current values through Value.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // ============================================================
    // AswidConfig
    // Every tunable value in the Aswid race's design, collected in one
    // place.
    //
    // Bind() binds each entry to the shared config file so in-game
    // changes are saved and reloaded. Keybinds use KeyboardShortcut so
    // modifier combos (e.g. Ctrl+F) work without custom parsing.
    // ============================================================
    public static class AswidConfig
    {
        // ---- Keybinds ----
        public static ConfigEntry<KeyboardShortcut> BatFormKey;
        /// <summary>
        /// Each shortcut default is a single key with no modifiers. A saved value is looked up by
        /// its section and key name, so renaming either string in Bind makes a player's rebinding
        /// fall back to the default.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> MistFormKey;
        public static ConfigEntry<KeyboardShortcut> EclipseKey;
        public static ConfigEntry<KeyboardShortcut> TameKey;
        public static ConfigEntry<KeyboardShortcut> ToggleDevourKey;

        // ---- Passive Combat ----
        public static ConfigEntry<float> DamageBonusPerState;
        /// <summary>
        /// Readers get these numbers through Value, which BepInEx has already clamped to the
        /// entry's range, so readers need no range checks of their own.
        /// </summary>
        public static ConfigEntry<float> ArmorBonusPerState;
        public static ConfigEntry<float> SpeedBonusPerState;
        public static ConfigEntry<float> NightMultiplier;
        public static ConfigEntry<float> BloodMagicSkillGainMultiplier;
        public static ConfigEntry<float> SurtlingFormDamageBonus;

        // ---- Bat Form ----
        public static ConfigEntry<bool> BatFormAggro;
        public static ConfigEntry<bool> BatFormVulnerable;
        /// <summary>
        /// The only Bat Form float. Its range of 0.25 to 3 means the multiplier can neither stop
        /// the bat nor more than triple its speed.
        /// </summary>
        public static ConfigEntry<float> BatFormFlightSpeed;

        // ---- Vampiric Aura ----
        public static ConfigEntry<float> AuraTickInterval;
        /// <summary>
        /// Day and night radii are separate entries with the same 1 to 20 metre range, and nothing
        /// here requires the night radius to be the larger one.
        /// </summary>
        public static ConfigEntry<float> AuraRadiusDay;
        public static ConfigEntry<float> AuraRadiusNight;
        public static ConfigEntry<float> AuraBaseDamage;
        public static ConfigEntry<float> AuraBloodMagicScaling;
        public static ConfigEntry<float> AuraExecuteThreshold;

        // ---- Superhuman Senses ----
        public static ConfigEntry<float> SensesRadius;
        /// <summary>
        /// Senses values range from a sweep every 0.2 to 5 seconds and a radius of up to 300
        /// metres. The defaults are 100 metres and one sweep per second.
        /// </summary>
        public static ConfigEntry<float> SensesRefreshInterval;
        public static ConfigEntry<float> SensesLightRange;
        public static ConfigEntry<float> SensesLightIntensity;

        // ---- Eclipse ----
        public static ConfigEntry<float> EclipseCooldown;
        /// <summary>
        /// Cast time may be 0, while duration has a floor of 5 seconds and the cooldown may be as
        /// long as 3600 seconds.
        /// </summary>
        public static ConfigEntry<float> EclipseCastTime;
        public static ConfigEntry<float> EclipseDuration;

        // ---- Devour & Domination ----
        public static ConfigEntry<float> DevourCooldown;
        /// <summary>
        /// These three fields are declared together but are bound under two different sections,
        /// "Aswid - Devour" and "Aswid - Domination".
        /// </summary>
        public static ConfigEntry<float> EnslaveCooldown;
        public static ConfigEntry<float> ThrallLifetime;

        // ---- Eyes ----
        public static ConfigEntry<string> EyeSourceModel;
        /// <summary>
        /// This is an int entry, unlike the float colour and placement entries that follow, so its
        /// 1 to 8 range holds whole states only.
        /// </summary>
        public static ConfigEntry<int> EyeFinalStage;
        public static ConfigEntry<float> EarlyEyeColorRed;
        public static ConfigEntry<float> EarlyEyeColorGreen;
        public static ConfigEntry<float> EarlyEyeColorBlue;
        public static ConfigEntry<float> EarlyEyeGlowStrength;
        /// <summary>
        /// The final-stage channels share the early ones' 0 to 8 range. Values above 1 are allowed
        /// on purpose for HDR, so a value like 2 is intended and should not be clamped down to 1.
        /// </summary>
        public static ConfigEntry<float> EyeColorRed;
        public static ConfigEntry<float> EyeColorGreen;
        public static ConfigEntry<float> EyeColorBlue;
        public static ConfigEntry<float> EyeGlowStrength;
        public static ConfigEntry<float> EyeSizeMultiplier;
        public static ConfigEntry<float> EyeForwardOffset;
        public static ConfigEntry<float> EyeHeightOffset;
        public static ConfigEntry<float> EyeSeparationOffset;
        /// <summary>
        /// Rotations are in degrees and each is clamped to -180 through 180, which covers a full
        /// circle.
        /// </summary>
        public static ConfigEntry<float> EyeRotationX;
        public static ConfigEntry<float> EyeRotationY;
        public static ConfigEntry<float> EyeRotationZ;
        /// <summary>
        /// These two bool toggles take no range, which is why their ConfigDescriptions pass null
        /// for the acceptable values.
        /// </summary>
        public static ConfigEntry<bool> EyeSmoke;
        public static ConfigEntry<bool> EyeFlatColorShader;

        // ---- Claws ----
        public static ConfigEntry<float> ClawTintRed;
        /// <summary>
        /// Green and blue are bound after red with lower Order numbers, which places them below red
        /// in the configuration manager.
        /// </summary>
        public static ConfigEntry<float> ClawTintGreen;
        public static ConfigEntry<float> ClawTintBlue;

        /// <summary>
        /// Registers every entry in a fixed order: keybinds, passive combat, bat form, aura,
        /// senses, eclipse, devour, domination, then eyes and claws. Each Bind call either creates
        /// the entry with its default or picks up the value already saved in the file under the
        /// same section and key, clamped to the entry's acceptable values.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Every section starts with "Aswid - " so the race's entries sit together in the file.
            // Key strings such as "Bat Form" are the saved identity of each entry and must stay
            // unique within their section.
            BatFormKey = config.Bind("Aswid - Keybinds", "Bat Form", new KeyboardShortcut(KeyCode.G),
                new ConfigDescription("Transform into (or revert from) a Bat, tier 2+ (night only) / tier 3+ (any time)."));
            MistFormKey = config.Bind("Aswid - Keybinds", "Mist Form Toggle", new KeyboardShortcut(KeyCode.H),
                new ConfigDescription("Become (or revert from) mist, tier 7+."));
            EclipseKey = config.Bind("Aswid - Keybinds", "Cast Eclipse", new KeyboardShortcut(KeyCode.J),
                new ConfigDescription("Casts Eclipse, tier 6+. Fails silently at night."));
            TameKey = config.Bind("Aswid - Keybinds", "Tame", new KeyboardShortcut(KeyCode.U),
                new ConfigDescription("Tames the creature under your cursor, if your tier allows it."));
            // This one key covers two behaviours at once; no entry exists to switch the aura and
            // automatic devouring separately.
            ToggleDevourKey = config.Bind("Aswid - Keybinds", "Toggle Devour Ability", new KeyboardShortcut(KeyCode.I),
                new ConfigDescription("Turns the Vampiric Aura and the automatic Devour-on-kill behavior on or off together. Turn this off before talking to Haldor/Hildir - the aura does not recognize traders and will attack them."));

            // AcceptableValueRange makes BepInEx clamp both in-game edits and values loaded from
            // the file, so a hand-edited 50 here is read back as 10.
            DamageBonusPerState = config.Bind("Aswid - Passive Combat", "Damage Bonus Per State", 2f,
                new ConfigDescription("Flat physical damage added to equipped weapons, per progression state.", new AcceptableValueRange<float>(0f, 10f)));
            ArmorBonusPerState = config.Bind("Aswid - Passive Combat", "Armor Bonus Per State", 1f,
                new ConfigDescription("Flat armor added, per progression state.", new AcceptableValueRange<float>(0f, 10f)));
            SpeedBonusPerState = config.Bind("Aswid - Passive Combat", "Speed Bonus Per State", 0.01f,
                new ConfigDescription("Move/jump speed multiplier added, per progression state (0.01 = 1%).", new AcceptableValueRange<float>(0f, 0.1f)));
            // The floor of 1 means that, at its lowest, this setting leaves the bonuses unchanged
            // rather than shrinking them. By its description, the default of 2 turns a 2-point
            // damage bonus per state into 4 at night.
            NightMultiplier = config.Bind("Aswid - Passive Combat", "Night Multiplier", 2f,
                new ConfigDescription("Multiplies the speed, armor, damage, and lifesteal bonuses above while it is night.", new AcceptableValueRange<float>(1f, 5f)));
            BloodMagicSkillGainMultiplier = config.Bind("Aswid - Passive Combat", "Blood Magic Skill Gain Multiplier", 2f,
                new ConfigDescription("Multiplies how fast the Blood Magic skill levels up.", new AcceptableValueRange<float>(0.5f, 5f)));
            SurtlingFormDamageBonus = config.Bind("Aswid - Passive Combat", "Surtling Form Damage Bonus", 30f,
                new ConfigDescription("Flat damage added to every attack once the tier 8 Surtling form is unlocked.", new AcceptableValueRange<float>(0f, 100f)));

            // Both Bat Form bools default to true and are bound with no acceptable-value
            // constraint.
            BatFormAggro = config.Bind("Aswid - Bat Form", "Monsters Notice The Bat", true,
                new ConfigDescription("Lets monsters see, hear and wake up for a player in Bat Form. Vanilla refuses to notice anyone flying on the debug-fly flag, which is the flag the form uses - turn this off to go back to a bat nothing ever looks at."));
            BatFormVulnerable = config.Bind("Aswid - Bat Form", "The Bat Can Be Hurt", true,
                new ConfigDescription("Lets damage land on a player in Bat Form. Same cause as the setting above: vanilla drops every hit on a debug-flying character. Turn this off for a bat that is noticed and chased but cannot be killed."));
            // A worked case from its description: at 2 the bat flies at 40 m/s, or 100 m/s with
            // the run key held (2 x 20 x 2.5).
            BatFormFlightSpeed = config.Bind("Aswid - Bat Form", "Flight Speed", 1f,
                new ConfigDescription("How fast the bat flies, as a multiplier on the game's own flight speed (20 m/s, and 2.5x that while the run key is held). 1 is untouched, 2 is twice as fast, 0.5 is half. Local only - it changes how your own bat moves, not anyone else's.", new AcceptableValueRange<float>(0.25f, 3f)));

            // The default of 0.25 seconds gives four ticks a second, and the 0.05 floor limits the
            // rate to twenty ticks a second.
            AuraTickInterval = config.Bind("Aswid - Vampiric Aura", "Tick Interval", 0.25f,
                new ConfigDescription("Seconds between aura damage/lifesteal ticks.", new AcceptableValueRange<float>(0.05f, 2f)));
            AuraRadiusDay = config.Bind("Aswid - Vampiric Aura", "Radius (Day)", 3f,
                new ConfigDescription("Meters from the player that the aura drains during the day.", new AcceptableValueRange<float>(1f, 20f)));
            AuraRadiusNight = config.Bind("Aswid - Vampiric Aura", "Radius (Night)", 6f,
                new ConfigDescription("Meters from the player that the aura drains at night.", new AcceptableValueRange<float>(1f, 20f)));
            AuraBaseDamage = config.Bind("Aswid - Vampiric Aura", "Base Damage", 1f,
                new ConfigDescription("Damage per tick before the Blood Magic skill bonus, at human form's 0.5x multiplier.", new AcceptableValueRange<float>(0f, 20f)));
            AuraBloodMagicScaling = config.Bind("Aswid - Vampiric Aura", "Blood Magic Damage Scaling", 5f,
                new ConfigDescription("Extra damage per tick at 100 Blood Magic skill (scales linearly from 0).", new AcceptableValueRange<float>(0f, 20f)));
            // This is a fraction, not a percentage. With the default 0.2, an enemy with 100 max
            // health is executed at 20 health or less, and both 0 and 1 are allowed as limits.
            AuraExecuteThreshold = config.Bind("Aswid - Vampiric Aura", "Execute Threshold", 0.2f,
                new ConfigDescription("Non-boss enemies at or below this fraction of max health are executed by the aura instead of merely damaged.", new AcceptableValueRange<float>(0f, 1f)));

            // The key strings here, such as "Detection Radius" and "Marker Light Range", differ
            // from the field names, which matters when matching lines in the file to the code.
            SensesRadius = config.Bind("Aswid - Superhuman Senses", "Detection Radius", 100f,
                new ConfigDescription("Meters within which nearby creatures are marked, tier 5+.", new AcceptableValueRange<float>(10f, 300f)));
            SensesRefreshInterval = config.Bind("Aswid - Superhuman Senses", "Refresh Interval", 1f,
                new ConfigDescription("Seconds between detection sweeps.", new AcceptableValueRange<float>(0.2f, 5f)));
            SensesLightRange = config.Bind("Aswid - Superhuman Senses", "Marker Light Range", 10f,
                new ConfigDescription("Range of the light placed on a detected creature.", new AcceptableValueRange<float>(1f, 30f)));
            SensesLightIntensity = config.Bind("Aswid - Superhuman Senses", "Marker Light Intensity", 2f,
                new ConfigDescription("Intensity of the light placed on a detected creature.", new AcceptableValueRange<float>(0.1f, 10f)));

            // The default of 900 seconds is fifteen minutes, the same as the enslave cooldown
            // bound below.
            EclipseCooldown = config.Bind("Aswid - Eclipse", "Cooldown", 900f,
                new ConfigDescription("Seconds between casts.", new AcceptableValueRange<float>(0f, 3600f)));
            EclipseCastTime = config.Bind("Aswid - Eclipse", "Cast Time", 2f,
                new ConfigDescription("Seconds the player is rooted while casting.", new AcceptableValueRange<float>(0f, 10f)));
            EclipseDuration = config.Bind("Aswid - Eclipse", "Duration", 60f,
                new ConfigDescription("Seconds the forced night lasts.", new AcceptableValueRange<float>(5f, 600f)));

            // The entry itself accepts 0, and this class applies no one-second floor, so readers
            // of Value get the number as stored.
            DevourCooldown = config.Bind("Aswid - Devour", "Consume Cooldown", 5f,
                new ConfigDescription("How long one body stays drunk-dry, in seconds. A single death is reported to the devour more than once - by two damage patches, by the aura's execute, by a thrall's kill - and this is the window that keeps those from feeding you twice off the same corpse. It is per body, not per player: killing a whole pack at once devours every one of them. One second is used as the floor, so no corpse feeds you twice even at 0.", new AcceptableValueRange<float>(0f, 60f)));

            // The two Domination ranges differ: the cooldown may be 0, while a thrall must last at
            // least 10 seconds.
            EnslaveCooldown = config.Bind("Aswid - Domination", "Enslave Cooldown", 900f,
                new ConfigDescription("Seconds between dominating a creature, tier 6+.", new AcceptableValueRange<float>(0f, 3600f)));
            ThrallLifetime = config.Bind("Aswid - Domination", "Thrall Lifetime", 60f,
                new ConfigDescription("Seconds a dominated thrall survives before it dies on its own.", new AcceptableValueRange<float>(10f, 600f)));

            // Eyes and claws are bound last and in their own methods. Unlike the entries above,
            // they pass ConfigurationManagerAttributes to set their display order.
            BindEyes(config);
            BindClaws(config);
        }

        /// <summary>
        /// Claw tint channels are multipliers between 0 and 1, so they can only darken the model's
        /// colours. The defaults of about 0.12 keep roughly an eighth of each channel.
        /// </summary>
        private static void BindClaws(ConfigFile config)
        {
            // Orders 30, 29 and 28 list the channels as red, green, blue in the configuration
            // manager, where a higher Order sits higher in its section.
            ClawTintRed = config.Bind("Aswid - Claws", "Claw Tint Red", 0.12f,
                new ConfigDescription("Multiplied into the claw model's own colours. All three near zero is what makes them read as almost black.", new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { Order = 30 }));
            ClawTintGreen = config.Bind("Aswid - Claws", "Claw Tint Green", 0.11f,
                new ConfigDescription("As above, green channel.", new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { Order = 29 }));
            ClawTintBlue = config.Bind("Aswid - Claws", "Claw Tint Blue", 0.13f,
                new ConfigDescription("As above, blue channel. A shade above the other two keeps the black cold rather than muddy.", new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { Order = 28 }));
        }

        /// <summary>
        /// Order numbers step down in blocks: 100 for the model, 95 to 91 for the early colour, 90
        /// to 87 for the final colour, 80 for size, 70 to 68 for offsets, 60 to 58 for rotations
        /// and 50 to 49 for the toggles. The gaps leave room for a new entry to slot into a block
        /// without renumbering the rest.
        /// </summary>
        private static void BindEyes(ConfigFile config)
        {
            // AcceptableValueList limits the string to the three listed names. A value in the file
            // outside that list is replaced with the first name, "Skeleton", which is also the
            // default.
            EyeSourceModel = config.Bind("Aswid - Eyes", "Eye Source Model", "Skeleton",
                new ConfigDescription(
                    "Which creature's eye lights to wear. The plain skeleton's are smaller and dimmer than the poison one's; Hildir's are its own. Changing this rebuilds the pair.",
                    new AcceptableValueList<string>("Skeleton", "Skeleton_Poison", "Skeleton_Hildir"),
                    new ConfigurationManagerAttributes { Order = 100 }));
            // This links the two colour sets: by its description, states below this number use the
            // Early Eye Colour entries, and this state and above use the Eye Colour entries.
            EyeFinalStage = config.Bind("Aswid - Eyes", "Eye Final Stage", 8,
                new ConfigDescription("The progression state at which the eyes turn red. Below it they burn the spectral green set out just under here; 8 is Fader, the last one.", new AcceptableValueRange<int>(1, 8), new ConfigurationManagerAttributes { Order = 95 }));
            // The early tint channels reach up to 8, like the final ones, while both glow
            // strengths stop at 3.
            EarlyEyeColorRed = config.Bind("Aswid - Eyes", "Early Eye Colour Red", 0.08f,
                new ConfigDescription("Red channel of the pre-final tint. Near zero: what little there is only keeps the green from reading as pure cyan.", new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 94 }));
            EarlyEyeColorGreen = config.Bind("Aswid - Eyes", "Early Eye Colour Green", 1.4f,
                new ConfigDescription("Green channel of the pre-final tint - the one doing the work.", new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 93 }));
            EarlyEyeColorBlue = config.Bind("Aswid - Eyes", "Early Eye Colour Blue", 0.5f,
                new ConfigDescription("Blue channel of the pre-final tint. A third of the green is what makes it read as cold and spectral rather than as a leaf.", new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 92 }));
            EarlyEyeGlowStrength = config.Bind("Aswid - Eyes", "Early Eye Glow Strength", 0.8f,
                new ConfigDescription("How bright the green burns. Deliberately below the red's, so arriving at the last stage is a visible change and not just a hue swap.", new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { Order = 91 }));
            // The defaults of 2, 0.05 and 0.02 make red forty times the green and a hundred times
            // the blue.
            EyeColorRed = config.Bind("Aswid - Eyes", "Eye Colour Red", 2f,
                new ConfigDescription("Red channel of the final-stage tint. Past 1 is HDR, which is what the bloom pass needs to make it glow rather than merely be red.", new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 90 }));
            EyeColorGreen = config.Bind("Aswid - Eyes", "Eye Colour Green", 0.05f,
                new ConfigDescription("Green channel of the final-stage tint. Near zero is what keeps a bright red from washing out to pink.", new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 89 }));
            EyeColorBlue = config.Bind("Aswid - Eyes", "Eye Colour Blue", 0.02f,
                new ConfigDescription("Blue channel of the final-stage tint. Near zero, same reason as green.", new AcceptableValueRange<float>(0f, 8f), new ConfigurationManagerAttributes { Order = 88 }));
            EyeGlowStrength = config.Bind("Aswid - Eyes", "Eye Glow Strength", 1f,
                new ConfigDescription("How bright the final-stage red burns - the single knob for it, since the hue is already pure. Expect a floor: below the bloom threshold the eyes stop glowing and become flat dots.", new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { Order = 87 }));
            // The floor is 0.01 rather than 0, so the stored scale is never zero.
            EyeSizeMultiplier = config.Bind("Aswid - Eyes", "Eye Size Multiplier", 1.1f,
                new ConfigDescription("Scales both sockets. 1 is the size the source creature wears them at.", new AcceptableValueRange<float>(0.01f, 50f), new ConfigurationManagerAttributes { Order = 80 }));
            EyeForwardOffset = config.Bind("Aswid - Eyes", "Eye Forward Offset", 0.013f,
                new ConfigDescription("Moves both eyes out of (or into) the face, in metres. Positive is forward, out of the skull.", new AcceptableValueRange<float>(-0.5f, 0.5f), new ConfigurationManagerAttributes { Order = 70 }));
            EyeHeightOffset = config.Bind("Aswid - Eyes", "Eye Height Offset", 0.004f,
                new ConfigDescription("Moves both eyes up or down the face, in metres. Positive is up.", new AcceptableValueRange<float>(-0.5f, 0.5f), new ConfigurationManagerAttributes { Order = 69 }));
            // Each eye moves by this amount, so the default of 0.007 widens the gap between the
            // eyes by 0.014 metres.
            EyeSeparationOffset = config.Bind("Aswid - Eyes", "Eye Separation Offset", 0.007f,
                new ConfigDescription("Pushes the two eyes apart (or together), in metres. Each moves away from the centre of the face, so this is half the change in the gap.", new AcceptableValueRange<float>(-0.5f, 0.5f), new ConfigurationManagerAttributes { Order = 68 }));
            EyeRotationX = config.Bind("Aswid - Eyes", "Eye Rotation X", 0f,
                new ConfigDescription("Turns both eyes on the spot. Only matters if the borrowed socket is flat enough to be seen edge-on.", new AcceptableValueRange<float>(-180f, 180f), new ConfigurationManagerAttributes { Order = 60 }));
            // The default is 22.068 degrees, and by its description the left eye receives the
            // negated value, -22.068.
            EyeRotationY = config.Bind("Aswid - Eyes", "Eye Rotation Y", 22.068f,
                new ConfigDescription("As above, around the second axis - but MIRRORED: the left eye turns the opposite way, so the pair toes in or out together instead of both pointing off the same shoulder.", new AcceptableValueRange<float>(-180f, 180f), new ConfigurationManagerAttributes { Order = 59 }));
            // -180 and 180 describe the same half turn, so this default sits at the edge of the
            // range without losing anything.
            EyeRotationZ = config.Bind("Aswid - Eyes", "Eye Rotation Z", -180f,
                new ConfigDescription("As above, around the third axis. The default half turn is what rights the borrowed socket, which arrives upside down on a player's head bone.", new AcceptableValueRange<float>(-180f, 180f), new ConfigurationManagerAttributes { Order = 58 }));
            // Unlike the model and shader entries, this one carries no note about rebuilding the
            // pair when it changes.
            EyeSmoke = config.Bind("Aswid - Eyes", "Eye Smoke", true,
                new ConfigDescription("Lights the smoke the creature carries inside its own sockets and leaves switched off. Tinted to match the eyes, so it turns with them at the last stage.", null, new ConfigurationManagerAttributes { Order = 50 }));
            EyeFlatColorShader = config.Bind("Aswid - Eyes", "Eye Flat Colour Shader", false,
                new ConfigDescription("Escape hatch: if the borrowed material refuses the red tint, this repaints the sockets with a plain colour shader instead - guaranteed red, but the socket loses its own texture. Changing this rebuilds the pair.", null, new ConfigurationManagerAttributes { Order = 49 }));
        }
    }
}

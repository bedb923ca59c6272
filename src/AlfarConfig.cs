/*
 * Holds the Alfar config entries, bound under the sections Heimkall, Eitr and Look, and fixed eye
 * placement constants. Bind must run before any entry's Value is read, since until then the fields
 * are null. The range attached to each entry limits the accepted values.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim
{
    // Every Alfar value is a config entry.
    public static class AlfarConfig
    {
        public const string RaceId = "Alfar";

        public static ConfigEntry<Color> SkinColor;
        public static ConfigEntry<float> HeightScale;
        public static ConfigEntry<float> WidthScale;
        public static ConfigEntry<float> EyeSizeMultiplier;

        // Eye placement on the head, in local units.
        public const float EyeSeparation = 0.037f;
        /// <summary>
        /// The eye placement and slant constants are fixed and cannot be changed through config.
        /// </summary>
        public const float EyeForward = 0.09f;
        public const float EyeHeight = 0.183f;
        // Eye slant (outer corner 22 deg higher) and wrap (20 deg) - build
        // constants.
        public const float EyeSlant = 22f;
        public const float EyeWrap = 20f;

        public static ConfigEntry<float> DietMultiplier;
        public static ConfigEntry<float> ShieldRate;
        public static ConfigEntry<float> ConductiveMultiplier;
        public static ConfigEntry<bool> SoftFall;
        public static ConfigEntry<float> FeatherFallSpeed;

        public static ConfigEntry<float> HeimkallMinutes;
        public static ConfigEntry<float> HeimkallMinutesAfterYagluth;
        public static ConfigEntry<float> HeimkallMinutesAfterFader;
        public static ConfigEntry<float> HeimkallInvulnerableSeconds;

        // Binds the entries before registration.
        public static void Bind(ConfigFile config)
        {
            // Three separate Heimkall cooldowns share the 0 to 120 minute range; 0 is allowed.
            HeimkallMinutes = config.Bind("Alfar - Heimkall", "Cooldown Minutes", 20f,
                new ConfigDescription("Minutes between two Heimkalls (the lethal-blow teleport to the bed). Inside this wait, a lethal blow kills normally.", new AcceptableValueRange<float>(0f, 120f)));
            HeimkallMinutesAfterYagluth = config.Bind("Alfar - Heimkall", "Cooldown Minutes After Yagluth", 15f,
                new ConfigDescription("The cooldown once Yagluth is defeated.", new AcceptableValueRange<float>(0f, 120f)));
            HeimkallMinutesAfterFader = config.Bind("Alfar - Heimkall", "Cooldown Minutes After Fader", 10f,
                new ConfigDescription("The cooldown once Fader is defeated.", new AcceptableValueRange<float>(0f, 120f)));
            HeimkallInvulnerableSeconds = config.Bind("Alfar - Heimkall", "Invulnerable Seconds", 5f,
                new ConfigDescription("Seconds nothing can hurt the Alfr after arriving.", new AcceptableValueRange<float>(0f, 30f)));
            // Example from the description: a food with no eitr, 40 health and 30 stamina adds
            // min(40, 30) × 1 = 30 maximum eitr at the default.
            DietMultiplier = config.Bind("Alfar - Eitr", "Diet Multiplier", 1f,
                new ConfigDescription("Each food adds its native eitr plus min(hp, stamina) times this to the maximum eitr.", new AcceptableValueRange<float>(0f, 3f)));
            // Example: rate 1.5 makes 20 damage cost 30 eitr; with the conductive multiplier of 2,
            // 20 lightning damage costs 60.
            ShieldRate = config.Bind("Alfar - Eitr", "Shield Rate", 1f,
                new ConfigDescription("Eitr spent per point of damage absorbed (1 = 1:1).", new AcceptableValueRange<float>(0.1f, 5f)));
            ConductiveMultiplier = config.Bind("Alfar - Eitr", "Lightning And Spirit Multiplier", 2f,
                new ConfigDescription("Lightning and spirit damage cost this many times the shield rate.", new AcceptableValueRange<float>(1f, 5f)));
            SoftFall = config.Bind("Alfar - Eitr", "Soft Fall", true,
                new ConfigDescription("Falling does no damage, and is slowed, while the Alfr has any eitr."));
            FeatherFallSpeed = config.Bind("Alfar - Eitr", "Feather Fall Speed", 4f,
                new ConfigDescription("Maximum falling speed (m/s) while the Alfr has eitr. Lower floats more.", new AcceptableValueRange<float>(1f, 20f)));

            SkinColor = config.Bind("Alfar - Look", "Skin Color", new Color(0.86f, 0.88f, 0.88f, 1f),
                new ConfigDescription("How light the ash-grey skin is. The skin texture itself is made grey; this only sets its brightness."));
            // Height and width scale separately: the defaults give 5% taller and 8% thinner than a
            // normal Viking.
            HeightScale = config.Bind("Alfar - Look", "Height Scale", 1.05f,
                new ConfigDescription("Body height against a normal Viking (1.05 = +5%).", new AcceptableValueRange<float>(0.8f, 1.3f)));
            WidthScale = config.Bind("Alfar - Look", "Width Scale", 0.92f,
                new ConfigDescription("Body width and depth against a normal Viking (0.92 = 8% thinner).", new AcceptableValueRange<float>(0.7f, 1.2f)));
            EyeSizeMultiplier = config.Bind("Alfar - Look", "Eye Size Multiplier", 0.8f,
                new ConfigDescription("Scales the black almond eyes. 0.8 is the default look; raise it for bigger eyes.", new AcceptableValueRange<float>(0.5f, 3f)));
        }

        // The almond eye's base extent.
        public static readonly Vector3 EyeExtent = new Vector3(0.0625f, 0.035f, 0.0225f);
    }
}

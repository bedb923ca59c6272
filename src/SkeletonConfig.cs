using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Tunables for the Skeleton race, bound to the plugin's config file.
    /// </summary>
    public static class SkeletonConfig
    {
        // ---- Passive combat ----

        public static ConfigEntry<float> AutoStunCooldown;

        public static ConfigEntry<float> AutoStunStaggerMultiplier;

        /// <summary>Flat poison damage added to every hit the player lands.</summary>
        public static ConfigEntry<float> PoisonAttackBonus;

        public static ConfigEntry<float> EnhancedRegenHealthMultiplier;

        /// <summary>
        /// Speeds up the timer that regenerates health rather than the regeneration itself:
        /// more ticks in the same span, 25 percent more by default.
        /// </summary>
        public static ConfigEntry<float> EnhancedRegenTickSpeedBonus;

        // ---- The tier 5 Fire aura ----

        public static ConfigEntry<float> FireAuraRadius;

        public static ConfigEntry<float> FireAuraDamagePerTick;

        /// <summary>Seconds between damage ticks.</summary>
        public static ConfigEntry<float> FireAuraTickInterval;

        // ---- Resurrection, from tier 6 ----

        /// <summary>Seconds between auto-resurrections.</summary>
        public static ConfigEntry<float> ResurrectionCooldown;

        // ---- Visuals ----

        /// <summary>
        /// The burning head effect. A client preference: turning it off stops your own client
        /// showing you the fire, and every other Skeleton you see, but does not change anything
        /// anyone else sees.
        /// </summary>
        public static ConfigEntry<bool> HeadFireVFXEnabled;

        /// <summary>Whether Skeleton players wear the skeleton body; a client preference like the one above.</summary>
        public static ConfigEntry<bool> BodyModelEnabled;

        /// <summary>Whether the skeleton shows its helmet; published to other players through the ZDO.</summary>
        public static ConfigEntry<bool> ShowHelmet;

        /// <summary>Whether the Raise Dead icon is shown while summoning on kill is on.</summary>
        public static ConfigEntry<bool> RaiseDeadIcon;

        // ---- Diet and effort ----

        /// <summary>When on, food gives health and stamina as for the living; when off, the tier does.</summary>
        public static ConfigEntry<bool> EatsMortalFood;

        /// <summary>When on, stamina is spent and comes from the tier; when off, nothing is spent.</summary>
        public static ConfigEntry<bool> FeelsFatigue;

        // ---- Keybinds ----

        public static ConfigEntry<KeyboardShortcut> SummonToggleKey;

        public static void Bind(ConfigFile config)
        {
            AutoStunCooldown = config.Bind("Skeleton - Passive Combat", "Auto Stun Cooldown", 5f,
                new ConfigDescription("Seconds between forced staggers on the enemy hit, tier 3+.",
                    new AcceptableValueRange<float>(0f, 60f)));
            AutoStunStaggerMultiplier = config.Bind("Skeleton - Passive Combat", "Auto Stun Stagger Multiplier", 100f,
                new ConfigDescription("Stagger multiplier applied to force the stagger through.",
                    new AcceptableValueRange<float>(1f, 500f)));
            PoisonAttackBonus = config.Bind("Skeleton - Passive Combat", "Poison Attack Bonus", 20f,
                new ConfigDescription("Flat poison damage added to every hit the player lands, tier 4+.",
                    new AcceptableValueRange<float>(0f, 100f)));
            EnhancedRegenHealthMultiplier = config.Bind("Skeleton - Passive Combat", "Enhanced Regen Health Multiplier", 1.5f,
                new ConfigDescription("Health regeneration multiplier, tier 5+.",
                    new AcceptableValueRange<float>(1f, 5f)));
            EnhancedRegenTickSpeedBonus = config.Bind("Skeleton - Passive Combat", "Enhanced Regen Tick Speed Bonus", 0.25f,
                new ConfigDescription("Extra speed at which the regen timer accumulates, tier 5+ (0.25 = 25% faster ticks).",
                    new AcceptableValueRange<float>(0f, 2f)));

            FireAuraRadius = config.Bind("Skeleton - Fire Aura", "Radius", 5f,
                new ConfigDescription("Meters from the player that the tier 5+ aura damages.",
                    new AcceptableValueRange<float>(1f, 20f)));
            FireAuraDamagePerTick = config.Bind("Skeleton - Fire Aura", "Damage Per Tick", 30f,
                new ConfigDescription("Fire damage dealt to every enemy in range, once per tick.",
                    new AcceptableValueRange<float>(0f, 100f)));
            FireAuraTickInterval = config.Bind("Skeleton - Fire Aura", "Tick Interval", 1f,
                new ConfigDescription("Seconds between aura damage ticks.",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            ResurrectionCooldown = config.Bind("Skeleton - Resurrection", "Cooldown", 300f,
                new ConfigDescription("Seconds between auto-resurrections, tier 6+.",
                    new AcceptableValueRange<float>(0f, 3600f)));

            HeadFireVFXEnabled = config.Bind("Skeleton - Visuals", "Head Fire VFX Enabled", true,
                new ConfigDescription("Whether the burning-skull effect (worn from tier 5+) renders at all. A client-side preference: disabling it stops you from seeing it on yourself and on every other skeleton you look at, but does not change what other players see."));
            BodyModelEnabled = config.Bind("Skeleton - Visuals", "Body Model Enabled", true,
                new ConfigDescription("Whether Skeleton players wear the skeleton body. Turn it off if you use a player model mod (EnhancedValheimVRM and the like): Skeletons then keep the vanilla viking body, so the replacement model shows without bones clipping through it. Abilities are unchanged. Client-side, like the option above: it applies to every Skeleton you see, yourself included, and changes nothing for other players."));
            ShowHelmet = config.Bind("Skeleton - Visuals", "Show Helmet", false,
                new ConfigDescription("Whether your skeleton shows the helmet it wears. Other players see your choice."));
            RaiseDeadIcon = config.Bind("Skeleton - Visuals", "Raise Dead Icon", true,
                new ConfigDescription("Shows the Raise Dead icon while summoning on kill is unlocked and switched on."));

            EatsMortalFood = config.Bind("Skeleton - Diet", "Eats Mortal Food", false,
                new ConfigDescription("On: the skeleton eats, and food gives health and stamina as for the living. Off: food is refused and health comes from the progression tier."));
            FeelsFatigue = config.Bind("Skeleton - Diet", "Feels Fatigue", false,
                new ConfigDescription("On: stamina is spent, and without food it comes from the progression tier. Off: nothing spends stamina."));

            SummonToggleKey = config.Bind("Skeleton - Keybinds", "Summon On Kill Toggle", new KeyboardShortcut(KeyCode.G),
                new ConfigDescription("Switches summoning on kill on and off, once the tier unlocks it."));
        }
    }
}

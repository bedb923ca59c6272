using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Debug switches shared by every race, bound to the plugin's config file.
    /// </summary>
    public static class DebugConfig
    {
        /// <summary>One log line per form claw or bite, read by FormMelee.</summary>
        public static ConfigEntry<bool> LogFormHits;

        /// <summary>Whether the debug key below toggles the melee reach debug and posts the Alfar reports.</summary>
        public static ConfigEntry<bool> EnableDebugKey;

        public static ConfigEntry<KeyboardShortcut> DebugKey;

        public static void Bind(ConfigFile config)
        {
            LogFormHits = config.Bind("Fenrir - Debug", "Debug: Log Form Hits", false,
                new ConfigDescription("Writes one log line per claw or bite: what was in reach, what it hit, and why anything was skipped. For bug reports about attacks that do no damage."));
            EnableDebugKey = config.Bind("Debug", "Enable Debug Key", false,
                new ConfigDescription("Lets the debug key below toggle the melee reach debug and post the Alfar mining and drone reports."));
            DebugKey = config.Bind("Debug", "Debug Key", new KeyboardShortcut(KeyCode.F9),
                new ConfigDescription("The debug key, used only while Enable Debug Key is on."));
        }
    }
}

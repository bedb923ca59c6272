/*
 * Binds every config class of the plugin into one cfg file in a temporary folder, then checks the
 * written text, values read back from a pre-written file, and ConfigSync's admin-only marking. The
 * config classes keep their entries in statics, so each test binds all of them again onto its new
 * file.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RacesOfValheim;
using Xunit;

namespace RacesOfValheim.Tests
{
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, so a cfg written by one test is never read by another.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-config-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// All classes are bound into the same rov.cfg, so a file written there beforehand is read
        /// instead of the defaults.
        /// </summary>
        private ConfigFile BindAll()
        {
            var config = new ConfigFile(Path.Combine(dir, "rov.cfg"), true);
            AlfarConfig.Bind(config);
            AlfarNexusConfig.Bind(config);
            AlfarPowerConfig.Bind(config);
            AswidConfig.Bind(config);
            ButlerConfig.Bind(config);
            DebugConfig.Bind(config);
            DraughConfig.Bind(config);
            DvergarConfigManagement.Bind(config);
            FactionsConfig.Bind(config);
            FenrirConfig.Bind(config);
            FurlingConfig.Bind(config);
            RaceClawsConfig.Bind(config);
            SkadiConfig.Bind(config);
            SkeletonConfig.Bind(config);
            SvermConfigManagement.Bind(config);
            TrentaConfigManagement.Bind(config);
            TrolConfig.Bind(config);
            TrolsHammerConfig.Bind(config);
            WarVultureConfig.Bind(config);
            return config;
        }

        [Fact]
        public void BindingWritesTheCfgWithSectionsAndDefaults()
        {
            var config = BindAll();
            string text = File.ReadAllText(config.ConfigFilePath);

            Assert.Contains("[Factions]", text);
            Assert.Contains("Faction grudge = 60", text);
            Assert.Contains("Faction grudge spreads = true", text);
            Assert.Contains("[Fenrir - Debug]", text);
            Assert.Contains("Debug: Log Form Hits = false", text);
            Assert.Contains("[Skeleton - Keybinds]", text);
            Assert.Contains("Summon On Kill Toggle = G", text);
            Assert.False(SkeletonConfig.EatsMortalFood.Value);
            // GrudgeSpreadMeters is checked as a value, not in the file text; it reads 20 by
            // default.
            Assert.Equal(20f, FactionsConfig.GrudgeSpreadMeters);
        }

        [Fact]
        public void ValuesInTheCfgAreReadBackAndClampedToTheirRange()
        {
            Directory.CreateDirectory(dir);
            // 9000 is above the allowed range for the grudge and must read back as 600. "Faction
            // truce = false" must turn Hostility off.
            File.WriteAllText(Path.Combine(dir, "rov.cfg"), "[Factions]\nFaction grudge = 9000\nFaction truce = false\n");
            BindAll();

            Assert.Equal(600f, FactionsConfig.GrudgeSeconds);
            Assert.False(FactionsConfig.Hostility);
        }

        [Fact]
        public void ConfigSyncMarksSharedEntriesAdminOnlyAndLeavesLocalOnes()
        {
            var config = BindAll();
            // Apply runs on a fully bound file, so it sees every entry at once.
            ConfigSync.Apply(config);

            // An entry counts as admin only when its description carries a
            // ConfigurationManagerAttributes tag with IsAdminOnly set to true.
            bool AdminOnly(string section, string key) => config[new ConfigDefinition(section, key)].Description.Tags
                .OfType<global::ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);

            Assert.True(AdminOnly("Factions", "Faction truce"));
            Assert.True(AdminOnly("Skeleton - Diet", "Eats Mortal Food"));
            // Keybinds, local sections and debug keys stay per client.
            Assert.False(AdminOnly("Skeleton - Keybinds", "Summon On Kill Toggle"));
            Assert.False(AdminOnly("Skeleton - Visuals", "Show Helmet"));
            Assert.False(AdminOnly("Fenrir - Debug", "Debug: Log Form Hits"));
        }
    }
}

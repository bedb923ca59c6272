using System;
using System.IO;
using HarmonyLib;
using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Furling's patches as the host starts the plugin with a config file the user changed.
    public class FurlingHostTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-furling-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void AFurlingRunsAndHushesByTheConfigFile()
        {
            string config = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, RacesOfValheim.PluginGUID + ".cfg"),
                "[Furling - Passive Combat]\nRun Speed Bonus = 0.5\n\n[Furling - Master of Shadows]\nNoise Range Threshold = 25\n");
            PluginHost.Start(dir);
            Player player = PluginHost.LocalPlayer;
            if (GameObject.Find("RaceSelectionMenu") == null) PluginHost.RunLine("resetrace");
            PluginHost.RunLine("click FurlingButton");
            PluginHost.RunLine("click OkButton");
            PluginHost.RunLine("increaseprogression");
            Assert.Equal("Furling", player.m_customData["Race"]);

            Assert.Equal(1.5f, player.GetRunSpeedFactor(), 3);
            player.AddNoise(20f);
            Assert.Equal(0f, Traverse.Create(player).Field<float>("m_lastNoise").Value);
        }
    }
}

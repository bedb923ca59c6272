using HarmonyLib;
using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Furling's patches as the host starts the plugin with the config file the user changed (HostStart).
    [Collection("Host")]
    public class FurlingHostTests
    {
        [Fact]
        public void AFurlingRunsAndHushesByTheConfigFile()
        {
            Player player = PluginHost.LocalPlayer;
            if (GameObject.Find("RaceSelectionMenu") == null) PluginHost.RunLine("resetrace");
            PluginHost.RunLine("click FurlingButton");
            PluginHost.RunLine("click OkButton");
            PluginHost.RunLine("resetprogression");
            PluginHost.RunLine("increaseprogression");
            Assert.Equal("Furling", player.m_customData["Race"]);

            Assert.Equal(1.5f, player.GetRunSpeedFactor(), 3);
            player.AddNoise(20f);
            Assert.Equal(0f, Traverse.Create(player).Field<float>("m_lastNoise").Value);
        }
    }
}

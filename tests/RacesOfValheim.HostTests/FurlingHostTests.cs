using HarmonyLib;
using RacesOfValheim.Host;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Furling's patches as the host starts the plugin with the config file the user changed (HostStart).
    [Collection("Host")]
    public class FurlingHostTests
    {
        private readonly HostStart host;

        public FurlingHostTests(HostStart host) => this.host = host;

        [Fact]
        public void AFurlingRunsAndHushesByTheConfigFile()
        {
            Player player = PluginHost.LocalPlayer;
            host.Become("Furling", 2);
            Assert.Equal("Furling", player.m_customData["Race"]);

            Assert.Equal(1.5f, player.GetRunSpeedFactor(), 3);
            player.AddNoise(20f);
            Assert.Equal(0f, Traverse.Create(player).Field<float>("m_lastNoise").Value);
        }
    }
}

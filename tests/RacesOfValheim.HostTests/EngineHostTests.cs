using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Jobs whose result passes through the character's animator, from the host start.
    [Collection("Host")]
    public class EngineHostTests
    {
        private readonly HostStart host;
        private readonly Player player = PluginHost.LocalPlayer;

        public EngineHostTests(HostStart host) => this.host = host;

        // The wolf's form reads the player as grounded (FormLocomotion) from the animator the character keeps
        // told, so a click bites the creature in front.
        [Fact]
        public void TheWolfFormBitesTheCreatureInFront()
        {
            host.Become("Fenrir", 3);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0f;
            PluginHost.RunLine("key G");
            PluginHost.RunLine("frames 100");
            Character greydwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
                player.transform.position + player.transform.forward * 1.5f, Quaternion.identity).GetComponent<Character>();

            PluginHost.RunLine("key Mouse0");
            PluginHost.RunLine("frames 30");
            Assert.True(greydwarf.GetHealth() < greydwarf.GetMaxHealth());
        }
    }
}

using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Skadi's forms and their attacks, from the host start.
    [Collection("Host")]
    public class SkadiHostTests
    {
        private readonly HostStart host;

        public SkadiHostTests(HostStart host) => this.host = host;

        [Fact]
        public void ADrakesFrostShardsTakeHealthFromAGreylingEightMetresAhead()
        {
            Player player = PluginHost.LocalPlayer;
            // From state 4 the drake attacks; after 3 s in the form the attack cooldown has run since the game's start.
            host.Become("Skadi", 4);
            Assert.Contains("You are a drake.", host.Run("key G") + host.Run("frames 150"));
            // The Greyling's middle at the drake's eye height, where the shards fly.
            GameObject greyling = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"),
                player.GetEyePoint() + player.GetLookDir() * 8f + Vector3.down, Quaternion.identity);
            Character creature = greyling.GetComponent<Character>();
            host.Run("key Mouse0");
            host.Run("frames 100");
            Assert.True(creature.GetHealth() < creature.GetMaxHealth(), "Greyling's health: " + creature.GetHealth());
            ZNetScene.instance.Destroy(greyling);
            host.Run("resetprogression");
            host.Run("resetrace");
        }
    }
}

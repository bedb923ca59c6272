using System.Linq;
using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Alfar's bought drones at work in the world, from the host start.
    [Collection("Host")]
    public class AlfarDroneHostTests
    {
        private readonly HostStart host;
        private readonly Player player = PluginHost.LocalPlayer;

        public AlfarDroneHostTests(HostStart host) => this.host = host;

        // A drone bought at a Nexus turns on a Greydwarf that walks from 20 m into its fight range, though nothing hit it.
        [Fact]
        public void ABoughtDroneFightsAGreydwarfThatComesNearWithoutBeingHit()
        {
            // The menu has no Alfar button: the race is set as the plugin stores it.
            player.m_customData["Race"] = "Alfar";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Alfar");
            // Away from what other tests left standing, so the Greydwarf's closest enemy is at this Nexus.
            Vector3 home = player.transform.position;
            player.transform.position = home + Vector3.right * 100f;
            GameObject nexus = Object.Instantiate(ZNetScene.instance.GetPrefab(AlfarNexus.PieceName), player.transform.position + Vector3.right * 3f, Quaternion.identity);
            host.Run("frames 1");
            player.GetInventory().AddItem("Bronze", AlfarNexusConfig.DroneBronze.Value, 1, 0, 0L, "");
            nexus.GetComponent<Switch>().Interact(player, false, false);
            string drone = Localization.instance.Localize(AlfarNexusBehaviour.ProductName(AlfarNexusBehaviour.Product.Drone));
            StoreGui.instance.m_listRoot.parent.Find("AlfarProductList").Cast<Transform>()
                .Single(r => r.gameObject.activeSelf && r.Find("name").GetComponent<TMPro.TMP_Text>().text == drone)
                .GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            StoreGui.instance.Hide();
            AlfarDroneAI bought = AlfarDroneAI.All.Single(d => d.IsBoundTo(nexus.transform.position));

            Character greydwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), bought.transform.position + Vector3.forward * 20f, Quaternion.identity).GetComponent<Character>();
            host.Run("frames 300");
            MonsterAI ai = bought.GetComponent<MonsterAI>();
            bool fought = ai.GetTargetCreature() == greydwarf && greydwarf.GetHealth() < greydwarf.GetMaxHealth();

            Object.Destroy(greydwarf.gameObject);
            Object.Destroy(bought.gameObject);
            Object.Destroy(nexus);
            player.transform.position = home;
            host.Run("resetrace");
            Assert.True(fought);
        }
    }
}

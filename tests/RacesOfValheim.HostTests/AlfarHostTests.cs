/*
 * Drives the Alfar's powers and a bought drone through the host start, on the host's one local
 * player. Each test makes that player an Alfar at a set tier and acts through host.Run lines,
 * engine calls and a store click. It then reads distances, printed lines and the drone's AI
 * target. Both tests clear or move away from objects other tests left in the world. They end with
 * resetrace and by destroying what they spawned.
 */
using System.Linq;
using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Alfar's powers and bought drones, from the host start.
    [Collection("Host")]
    public class AlfarHostTests
    {
        private readonly HostStart host;
        /// <summary>
        /// Read when the class is built, and xUnit builds a new instance for each test.
        /// </summary>
        private readonly Player player = PluginHost.LocalPlayer;

        public AlfarHostTests(HostStart host) => this.host = host;

        /// <summary>
        /// Places a fresh copy of the item prefab metresAhead along the player's facing, at no
        /// rotation, and returns its ItemDrop; e.g. 6 with the player at the origin facing +z gives
        /// (0, 0, 6).
        /// </summary>
        private ItemDrop Drop(string item, float metresAhead) =>
            Object.Instantiate(ObjectDB.instance.GetItemPrefab(item), player.transform.position + player.transform.forward * metresAhead,
                Quaternion.identity).GetComponent<ItemDrop>();

        /// <summary>
        /// Straight-line distance from the drop to the player, compared before and after the pull.
        /// </summary>
        private float Off(ItemDrop drop) => Vector3.Distance(drop.transform.position, player.transform.position);

        [Fact]
        public void KallPullsTheDropsAheadAndLeavesOneBeyondItsRadius()
        {
            host.Become("Alfar", AlfarPowerConfig.KallState);
            // Food is cleared, a Magecap eaten and 1000 frames run before key J, the same steps
            // the Dvergar ping test uses to have eitr from food before a power.
            player.ClearFood();
            player.UseItem(player.GetInventory(), player.GetInventory().AddItem("MushroomMagecap", 1, 1, 0, 0L, ""), true);
            // Drops other jobs left lying are cleared first.
            foreach (ItemDrop left in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) Object.Destroy(left.gameObject);
            host.Run("frames 1000");
            // Two drops inside Kall's radius and one 5 m past KallRadius.Value, all measured
            // before the key, so the pull shows up as a shorter distance.
            ItemDrop stone = Drop("Stone", 6f), wood = Drop("Wood", 8f), far = Drop("Stone", AlfarPowerConfig.KallRadius.Value + 5f);
            float stoneOff = Off(stone), woodOff = Off(wood), farOff = Off(far);

            // The count in the printed line checks that only the two drops inside the radius were
            // taken; a leftover drop nearby would raise it, which is why the others were destroyed
            // first.
            Assert.Contains("Kall pulled 2 item(s)", host.Run("key J"));
            host.Run("frames 10");
            // On failure the message prints both drops' current distances.
            Assert.True(Off(stone) < stoneOff && Off(wood) < woodOff, $"stone {Off(stone)}, wood {Off(wood)}");
            // Exact float equality: the far drop's distance must not have changed at all.
            Assert.Equal(farOff, Off(far));

            // resetrace undoes the Become for the tests that follow.
            host.Run("resetrace");
            Object.Destroy(stone.gameObject);
            Object.Destroy(wood.gameObject);
            Object.Destroy(far.gameObject);
        }

        // A drone bought at a Nexus turns on a Greydwarf that walks from 20 m into its fight range, though nothing hit it.
        [Fact]
        public void ABoughtDroneFightsAGreydwarfThatComesNearWithoutBeingHit()
        {
            host.Become("Alfar", 1);
            // Away from what other tests left standing, so the Greydwarf's closest enemy is at this Nexus.
            Vector3 home = player.transform.position;
            player.transform.position = home + Vector3.right * 100f;
            // The Nexus stands 3 m along world +x from the moved player.
            GameObject nexus = Object.Instantiate(ZNetScene.instance.GetPrefab(AlfarNexus.PieceName), player.transform.position + Vector3.right * 3f, Quaternion.identity);
            host.Run("frames 1");
            // The player holds the configured DroneBronze amount of bronze for the purchase.
            player.GetInventory().AddItem("Bronze", AlfarNexusConfig.DroneBronze.Value, 1, 0, 0L, "");
            // Interacting opens the Nexus's store, whose rows host.StoreRows then reads under
            // AlfarProductList.
            nexus.GetComponent<Switch>().Interact(player, false, false);
            // Rows are matched by the localized product name, the text their name label shows.
            string drone = Localization.instance.Localize(AlfarNexusBehaviour.ProductName(AlfarNexusBehaviour.Product.Drone));
            // Single throws unless exactly one row has that name; invoking the row's Button
            // onClick is the click that buys.
            host.StoreRows("AlfarProductList").Single(r => r.Find("name").GetComponent<TMPro.TMP_Text>().text == drone)
                .GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            StoreGui.instance.Hide();
            // Single also fails the test when no drone, or more than one, is bound to this Nexus's
            // position.
            AlfarDroneAI bought = AlfarDroneAI.All.Single(d => d.IsBoundTo(nexus.transform.position));

            // The Greydwarf starts 20 m along world +z from the drone and nothing hits it, so any
            // fight comes from it walking into range.
            Character greydwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), bought.transform.position + Vector3.forward * 20f, Quaternion.identity).GetComponent<Character>();
            host.Run("frames 300");
            MonsterAI ai = bought.GetComponent<MonsterAI>();
            // The result is stored and asserted only after the cleanup, so the spawned objects,
            // the player's position and the race are restored even when the check fails.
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

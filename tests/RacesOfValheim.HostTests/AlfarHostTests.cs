using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Alfar's powers, from the host start.
    [Collection("Host")]
    public class AlfarHostTests
    {
        private readonly HostStart host;
        private readonly Player player = PluginHost.LocalPlayer;

        public AlfarHostTests(HostStart host) => this.host = host;

        private ItemDrop Drop(string item, float metresAhead) =>
            Object.Instantiate(ObjectDB.instance.GetItemPrefab(item), player.transform.position + player.transform.forward * metresAhead,
                Quaternion.identity).GetComponent<ItemDrop>();

        private float Off(ItemDrop drop) => Vector3.Distance(drop.transform.position, player.transform.position);

        [Fact]
        public void KallPullsTheDropsAheadAndLeavesOneBeyondItsRadius()
        {
            // The menu has no Alfar button: the tier is raised, and the race set where the plugin keeps it.
            host.Become("Alfar", AlfarPowerConfig.KallState);
            player.m_customData["Race"] = "Alfar";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Alfar");
            player.ClearFood();
            player.UseItem(player.GetInventory(), player.GetInventory().AddItem("MushroomMagecap", 1, 1, 0, 0L, ""), true);
            // Drops other jobs left lying are cleared first.
            foreach (ItemDrop left in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) Object.Destroy(left.gameObject);
            host.Run("frames 1000");
            ItemDrop stone = Drop("Stone", 6f), wood = Drop("Wood", 8f), far = Drop("Stone", AlfarPowerConfig.KallRadius.Value + 5f);
            float stoneOff = Off(stone), woodOff = Off(wood), farOff = Off(far);

            Assert.Contains("Kall pulled 2 item(s)", host.Run("key J"));
            host.Run("frames 10");
            Assert.True(Off(stone) < stoneOff && Off(wood) < woodOff, $"stone {Off(stone)}, wood {Off(wood)}");
            Assert.Equal(farOff, Off(far));

            host.Run("resetrace");
            Object.Destroy(stone.gameObject);
            Object.Destroy(wood.gameObject);
            Object.Destroy(far.gameObject);
        }
    }
}

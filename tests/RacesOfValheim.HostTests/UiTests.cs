/*
 * Opens the plugin's store and HUD screens in the shared host world the way a player would, by
 * building a piece and using it or by eating food. Build pays for a piece's requirements, places
 * it, lets a frame pass, moves the player away and returns the placed clone. OpenStore uses that
 * piece and reads the name text on each shown row of the named list beside the store. xUnit makes
 * an instance of this class for each test, so Dispose hides the store and resets progression after
 * every test.
 */
using System;
using System.Linq;
using RacesOfValheim.Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The plugin's screens in the world's UI, opened from the host's start as a player opens them.
    [Collection("Host")]
    public class UiTests : IDisposable
    {
        private readonly HostStart host;
        /// <summary>
        /// This is the shared host's player, so any race, items or position one test leaves behind
        /// carry into the next test.
        /// </summary>
        private readonly Player player = PluginHost.LocalPlayer;

        public UiTests(HostStart host) => this.host = host;

        public void Dispose()
        {
            // Hiding the store and resetting progression keeps the next test from starting with
            // the window open or a raised tier; the race and the inventory are not reset.
            StoreGui.instance.Hide();
            PluginHost.RunLine("resetprogression");
        }

        // Gathers a piece's materials, places it in front of the player, steps aside and answers the placed piece.
        private GameObject Build(string name)
        {
            Piece piece = ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();
            // Each requirement is added to the inventory so TryPlacePiece can pay for the piece.
            foreach (Piece.Requirement req in piece.m_resources)
                player.GetInventory().AddItem(req.m_resItem.gameObject.name, req.m_amount, 1, 0, 0L, "");
            Assert.True(player.TryPlacePiece(piece));
            // One frame lets the placed piece appear in the scene before it is looked up.
            PluginHost.RunLine("frames 1");
            // The player moves 4 m along world x, so a second Build in the same test, as the hive
            // market test does, aims away from the piece just placed.
            player.transform.position += Vector3.right * 4f;
            // Looks the piece up by its clone name; GameObject.Find returns a single active object
            // with that name.
            return GameObject.Find(name + "(Clone)");
        }

        // Uses a piece (the use key on what the player looks at) and answers the names on the shown rows of the store's list.
        private string[] OpenStore(GameObject piece, string list)
        {
            // The use action without hold or the alternate key; the assert fails if the piece
            // turns it down.
            Assert.True(player.Interact(piece, false, false));
            // One frame lets the store window and its list build before the list is read.
            PluginHost.RunLine("frames 1");
            Assert.True(StoreGui.instance.m_listRoot.parent.Find(list).gameObject.activeInHierarchy);
            return host.StoreRows(list).Select(r => r.Find("name").GetComponent<TMP_Text>().text).ToArray();
        }

        [Fact]
        public void TheNexusStoreShowsItsProducts()
        {
            host.Become("Alfar", 1);
            string[] rows = OpenStore(Build(AlfarNexus.PieceName), "AlfarProductList");
            Assert.Contains(Localization.instance.Localize(AlfarNexusBehaviour.ProductName(AlfarNexusBehaviour.Product.Drone)), rows);
        }

        [Fact]
        public void TheHiveMarketShowsTheHivesGoods()
        {
            host.Become("Sverm", 1);
            // Become leaves the Sverm at state 1, and these two increases bring it to state 3
            // before the hive is built.
            PluginHost.RunLine("increaseprogression");
            PluginHost.RunLine("increaseprogression");
            // The hive is built before the market.
            Build(SvermHive.PieceName);
            string[] rows = OpenStore(Build(SvermHiveMarketPiece.PieceName), "SvermHiveGoodsList");
            // The rows must match the shelf exactly, in the same order and with nothing extra.
            Assert.Equal(SvermHiveGoods.Shelf.Select(g => g.Name), rows);
        }

        [Fact]
        public void TheWarTotemShowsItsWarbands()
        {
            host.Become("Trol", 1);
            string[] rows = OpenStore(Build(TrolTotem.PieceName), "TrolTroopList");
            Assert.Contains(Localization.instance.Localize(TrolTotem.Troops.First(t => !t.NeedsUpgrade).Display), rows);
        }

        [Fact]
        public void ATrolsFourthFoodShowsInItsExtraSlot()
        {
            host.Become("Trol", 1);
            // The four foods are eaten in turn. Item names are the lower-cased prefab name after
            // "$item_", so "RawMeat" becomes "$item_rawmeat".
            foreach (string food in new[] { "Cloudberry", "Blueberries", "Honey", "RawMeat" })
            {
                player.GetInventory().AddItem(food, 1, 1, 0, 0L, "");
                player.UseItem(player.GetInventory(), player.GetInventory().GetItem("$item_" + food.ToLowerInvariant()), true);
            }
            PluginHost.RunLine("frames 1");
            Transform slot = Hud.instance.transform.Find("hudroot/healthpanel/TrolExtraFoodSlot");
            Assert.True(slot.gameObject.activeSelf);
            Image icon = slot.Find("foodicon2").GetComponent<Image>();
            Assert.True(icon.gameObject.activeSelf);
            // The fourth food, RawMeat, must show its own icon sprite in the extra slot.
            Assert.Same(ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>().m_itemData.GetIcon(), icon.sprite);
        }

        [Fact]
        public void TheShrinkHammerInHandShowsTheSizeHint()
        {
            // Equipping the hammer brings up the build hints, and a frame later the "RoV_scale"
            // hint must be active; the hammer is unequipped afterwards but stays in the inventory.
            ItemDrop.ItemData hammer = player.GetInventory().AddItem(ShrinkHammerItem.PrefabName, 1, 1, 0, 0L, "");
            player.EquipItem(hammer);
            PluginHost.RunLine("frames 1");
            Assert.True(KeyHints.instance.m_buildHints.transform.Find("RoV_scale").gameObject.activeSelf);
            player.UnequipItem(hammer);
        }
    }
}

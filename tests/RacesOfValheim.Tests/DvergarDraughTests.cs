/*
 * Runs Dvergar and Draugh race rules through the patched game methods, each in a fresh world built
 * by StartAs. Metal requirements are cut for a Dvergar player from tier 5, and that player's
 * pieces refund what was paid. The contract bank charges its tier price in coins and refuses some
 * hires. A Draugh eats raw and human meat but not cooked food, and it survives a fatal blow while
 * it has eitr. Cost and Count build requirements and read the inventory. The last test compares a
 * bone karve's sail force with a plain karve's.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Dvergar smithing discount and contract bank, the Draugh diet and the bone ship sail, through the patched game methods.
    public class DvergarDraughTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-dvergar-" + Guid.NewGuid().ToString("N"));
        private Player player;

        public void Dispose()
        {
            // Undying Will's state is static, so it is reset for the next world; -1000 puts the
            // last use far before any time the test clock reaches.
            BossProgressionManager.DebugState = -1;
            DraughRace.isUndying = false;
            DraughRace.lastUndyingWillTime = -1000f;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A fresh world with the race's content registered and the local player of that race at the given tier.
        private void StartAs(string race, int state)
        {
            player = RaceWorld.Start(dir, race);
            var host = new GameObject("RacesOfValheim");
            // Only the named race's assets are created; any race other than "Dvergar" gets the
            // Draugh assets.
            if (race == "Dvergar") host.AddComponent<DvergarRace>().CreateModAssets();
            else host.AddComponent<DraughRace>().CreateModAssets();
            // Raising the vanilla-prefabs event after CreateModAssets lets the mod's listeners on
            // that event run against the loaded content.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            BossProgressionManager.DebugState = state;
        }

        /// <summary>
        /// Builds a recoverable requirement for a material. When ObjectDB has no such item, a bare
        /// GameObject with that name and an ItemDrop is made, so m_resItem is never null.
        /// </summary>
        private static Piece.Requirement Cost(string material, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(material);
            if (prefab == null)
            {
                prefab = new GameObject(material);
                prefab.AddComponent<ItemDrop>();
            }
            return new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true };
        }

        /// <summary>
        /// Sums the stack sizes of every inventory item whose drop prefab has this name; items with
        /// no drop prefab are skipped.
        /// </summary>
        private int Count(string prefab) =>
            player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void SmithingDiscountCutsMetalsNotChitinAndOnlyFromItsTier()
        {
            StartAs("Dvergar", 5);
            // GetAmount(1) is the amount at quality 1. At tier 5, 10 Copper, Tin or IronNails come
            // back as 6, while 10 Chitin stays 10.
            Assert.Equal(6, Cost("Copper", 10).GetAmount(1));
            Assert.Equal(6, Cost("Tin", 10).GetAmount(1));
            Assert.Equal(6, Cost("IronNails", 10).GetAmount(1));
            Assert.Equal(10, Cost("Chitin", 10).GetAmount(1));
            // A cost of a single unit is not cut below one.
            Assert.Equal(1, Cost("Copper", 1).GetAmount(1));

            // At tier 3 the discount is not yet active, so the full 10 is charged.
            BossProgressionManager.DebugState = 3;
            Assert.Equal(10, Cost("Copper", 10).GetAmount(1));

            BossProgressionManager.DebugState = 5;
            // Back at tier 5, a Human player pays the full price.
            player.m_customData["Race"] = "Human";
            Assert.Equal(10, Cost("Copper", 10).GetAmount(1));
        }

        [Fact]
        public void ADvergarPieceRefundsWhatWasPaidAndOthersRefundInFull()
        {
            StartAs("Dvergar", 5);
            // A piece with a net view that costs 10 Copper and 10 Chitin, credited to the given
            // creator ID.
            Piece Build(long creator)
            {
                var go = new GameObject("piece");
                go.AddComponent<ZNetView>();
                Piece piece = go.AddComponent<Piece>();
                piece.m_resources = new[] { Cost("Copper", 10), Cost("Chitin", 10) };
                piece.SetCreator(creator);
                return piece;
            }
            // Counts only the drops that appeared during DropResources, by taking away the
            // ItemDrops that existed before, and sums those whose name starts with the material.
            int Dropped(Piece piece, string material)
            {
                ItemDrop[] before = UnityEngine.Object.FindObjectsOfType<ItemDrop>();
                piece.DropResources();
                return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(before)
                    .Where(d => d.name.StartsWith(material)).Sum(d => d.m_itemData.m_stack);
            }

            // Built by the Dvergar player, the piece refunds the 6 Copper that player paid.
            Piece mine = Build(player.GetPlayerID());
            Assert.Equal(6, Dropped(mine, "Copper"));

            // A creator ID that differs from the player's gets the full 10 back.
            Piece other = Build(player.GetPlayerID() + 1);
            Assert.Equal(10, Dropped(other, "Copper"));
            // Chitin had no discount, so the player's own piece refunds all 10 of it.
            Assert.Equal(10, Dropped(mine, "Chitin"));
        }

        [Fact]
        public void TheContractBankChargesTheTierPriceAndRefusesLockedOrUnpaidTroops()
        {
            StartAs("Dvergar", 6);
            // The bank prefab is found by its piece name in the scene registry, so CreateModAssets
            // must have registered it.
            GameObject bankPrefab = ZNetScene.instance.GetPrefab(DvergarBanco.PieceName);
            Assert.NotNull(bankPrefab);
            DvergarBancoBehaviour bank = UnityEngine.Object.Instantiate(bankPrefab, new Vector3(5f, 0f, 0f), Quaternion.identity)
                .GetComponent<DvergarBancoBehaviour>();
            // 999 coins; each later count is checked against 999 minus the escort's price.
            Assert.True(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999));

            // Escort: 400 at 20 % off.
            Assert.Equal(320, DvergarBanco.PriceFor(DvergarBanco.Find("escort")));
            // A paid hire takes the price from the inventory and adds one troop group.
            bank.HireFromStore("escort");
            Assert.Equal(999 - 320, Count("Coins"));
            Assert.Equal(1, bank.CountGroups());

            // The runic crew needs an upgraded bank; the fire crew costs more than is left.
            bank.HireFromStore("runic_crew");
            bank.HireFromStore("fire_crew");
            // Neither refused hire takes coins or adds a group, so both counts are unchanged.
            Assert.Equal(999 - 320, Count("Coins"));
            Assert.Equal(1, bank.CountGroups());
        }

        [Fact]
        public void ADraughEatsRawMeatAsItsUncookedDishAndRefusesCookedFood()
        {
            StartAs("Draugh", 3);
            Inventory inventory = player.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 2);
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 1);

            // Eating one raw meat leaves one in the inventory. The single active food shares its
            // item data with the EdibleUncooked_RawMeat prefab, so the dish eaten is that one, not
            // the raw item.
            player.UseItem(inventory, inventory.GetAllItems().First(i => i.m_dropPrefab.name == "RawMeat"), true);
            Assert.Equal(1, Count("RawMeat"));
            Assert.Same(ObjectDB.instance.GetItemPrefab("EdibleUncooked_RawMeat").GetComponent<ItemDrop>().m_itemData.m_shared,
                player.GetFoods().Single().m_item.m_shared);

            // Cooked meat is refused: its count stays 1 and the food list still holds only the raw
            // dish.
            player.UseItem(inventory, inventory.GetAllItems().First(i => i.m_dropPrefab.name == "CookedMeat"), true);
            Assert.Equal(1, Count("CookedMeat"));
            Assert.Single(player.GetFoods());
        }

        [Fact]
        public void OnlyADraughMayEatHumanMeat()
        {
            StartAs("Draugh", 3);
            Inventory inventory = player.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab(DraughHumanMeat.PrefabName), 2);

            // A Human cannot eat human meat: both pieces remain and no food is active.
            player.m_customData["Race"] = "Human";
            player.UseItem(inventory, inventory.GetAllItems().First(), true);
            Assert.Equal(2, Count(DraughHumanMeat.PrefabName));
            Assert.Empty(player.GetFoods());

            // Changing the race on the custom data alone is enough for the same item to be eaten.
            player.m_customData["Race"] = "Draugh";
            player.UseItem(inventory, inventory.GetAllItems().First(), true);
            Assert.Equal(1, Count(DraughHumanMeat.PrefabName));
            Assert.Single(player.GetFoods());
        }

        [Fact]
        public void UndyingWillSparesADraughWithoutDroppingItsFlesh()
        {
            StartAs("Draugh", 6);
            // From state 6 the uncooked dishes give eitr; the race sets that within two seconds.
            EngineHost.Step(101);
            Inventory inventory = player.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 1);
            player.UseItem(inventory, inventory.GetAllItems().First(), true);
            // Eitr is filled to its maximum after eating, so the fatal blow below lands while eitr
            // is above zero.
            player.AddEitr(player.GetMaxEitr());
            Assert.True(player.GetEitr() > 0f);

            var hit = new HitData();
            // 99999 generic damage is far above the player's health, so only Undying Will can keep
            // the player alive.
            hit.m_damage.m_damage = 99999f;
            player.Damage(hit);
            Assert.False(player.IsDead());
            // Clones are named after their prefab followed by "(", so no clone of the human meat
            // may exist after the blow.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith(DraughHumanMeat.PrefabName + "("));
        }

        [Fact]
        public void ABoneShipsSailPullsThreeQuartersOfThePlainShipsFromTheSameSail()
        {
            player = RaceWorld.Start(dir, "Skeleton");
            new GameObject("RacesOfValheim").AddComponent<SkeletonRace>().CreateModAssets();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // GetSailForce is reached by reflection through AccessTools; both ships get the same
            // two arguments, so only the ship type differs.
            MethodInfo sailForce = AccessTools.Method(typeof(Ship), "GetSailForce");
            Vector3 Pull(string prefab)
            {
                // Each call spawns a fresh ship from the scene's prefab.
                Ship ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Vector3.zero, Quaternion.identity).GetComponent<Ship>();
                return (Vector3)sailForce.Invoke(ship, new object[] { 1f, 0.5f });
            }

            Vector3 plain = Pull("Karve");
            Vector3 bone = Pull(BoneShip.KarveName);
            Assert.True(plain.z > 0f);
            // The bone karve's forward (z) pull is 0.75 of the plain karve's, to four decimal
            // places; checking that plain.z is above zero first means the pass cannot come from
            // two zero pulls.
            Assert.Equal(plain.z * 0.75f, bone.z, 4);
        }
    }
}

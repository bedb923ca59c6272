using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Jobs whose result passes through the engine's and the game's stand-ins: a copied button's own click, a
    // primitive's default material, an attack that ends when its animation has run.
    public class EngineJobTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-engine-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter stdout = System.Console.Out;

        public void Dispose()
        {
            System.Console.SetOut(stdout);
            BossProgressionManager.DebugState = -1;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A local Alfar with the Alfar content, the trade window, and a Ljoskjarne built beside the player.
        private Player AlfarAtANexus()
        {
            Player player = RaceWorld.Start(dir, "Alfar");
            new GameObject("Store").AddComponent<StoreGui>();
            PrefabManager.OnVanillaPrefabsAvailable += AlfarRace.CreateModAssets;
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrefabManager.OnVanillaPrefabsAvailable -= AlfarRace.CreateModAssets;
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("AlfarNexus"), new Vector3(3f, 0f, 0f), Quaternion.identity);
            EngineHost.Step();
            return player;
        }

        [Fact]
        public void OneClickOnANexusRowBuysOneThing()
        {
            Player player = AlfarAtANexus();
            AlfarNexusConfig.DroneCap.Value = 5;
            player.GetInventory().AddItem("Bronze", 3 * AlfarNexusConfig.DroneBronze.Value, 1, 0, 0L, "");
            player.GetInventory().AddItem("Crystal", AlfarNexusConfig.UpgradeCrystals.Value, 1, 0, 0L, "");
            UnityEngine.Object.FindObjectOfType<AlfarNexusBehaviour>().GetComponent<Switch>().Interact(player, false, false);

            string drone = Localization.instance.Localize(AlfarNexusBehaviour.ProductName(AlfarNexusBehaviour.Product.Drone));
            StoreGui.instance.m_listRoot.parent.Find("AlfarProductList").GetComponentsInChildren<UnityEngine.UI.Button>()
                .Single(b => b.transform.Find("name").GetComponent<TMPro.TMP_Text>().text == drone).onClick.Invoke();
            Assert.Equal(2 * AlfarNexusConfig.DroneBronze.Value, player.GetInventory().CountItems("$item_bronze"));
            Assert.Equal(AlfarNexusConfig.UpgradeCrystals.Value, player.GetInventory().CountItems("$item_crystal"));
        }

        [Fact]
        public void TheEntryChestPlacesAndGlowsWhileItHoldsWork()
        {
            Player player = AlfarAtANexus();
            Piece piece = ZNetScene.instance.GetPrefab(AlfarChests.EntryName).GetComponent<Piece>();
            Assert.True(player.PlacePiece(piece, new Vector3(4f, 0f, 0f), Quaternion.identity, false, false));
            Assert.Equal(0, EngineHost.ExceptionCount);

            AlfarChestGlow glow = UnityEngine.Object.FindObjectOfType<AlfarChestGlow>();
            glow.GetComponent<Container>().GetInventory().AddItem("Stone", 1, 1, 0, 0L, "");
            EngineHost.Step(60);
            Assert.EndsWith("_lit", glow.Glows[0].sharedMaterial.name);
        }

        [Fact]
        public void ARefusedWarVultureCastSaysSoOnceAndTheAttackEnds()
        {
            Player player = TrolTests.Trol(dir, 1);
            GameHost.LoadVanillaContent();
            WarVultureItem.Register();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            player.EquipItem(player.GetInventory().AddItem(WarVultureItem.PrefabName, 1, 1, 0, 0L, ""));
            System.Console.SetOut(output);

            Assert.True(player.StartAttack(null, false));
            EngineHost.Step(50);
            Assert.Single(Regex.Matches(output.ToString(), "rov_msg_warvulture_bird_does_not_know|The bird does not know you"));
            Assert.False(player.InAttack());
        }
    }
}

using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Jobs that pass through more than one part of the plugin: the Shrink Hammer's factor and the placement
    // patches, the bat form beside the Skeleton's Update, the damage patch and the bat's combat lock.
    public class JoinTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-join-" + Guid.NewGuid().ToString("N"));
        private Player player;

        public void Dispose()
        {
            BossProgressionManager.DebugState = -1;
            AswidRace.LastHurtTime = -100000f;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A local Aswid at state 2 by night, with the Skeleton's and the Aswid's components side by side as the
        // plugin adds them.
        private void NightAswid()
        {
            player = RaceWorld.Start(dir, "Aswid");
            var plugin = new GameObject("RacesOfValheim");
            plugin.AddComponent<SkeletonRace>();
            plugin.AddComponent<AswidRace>().CreateModAssets();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            BossProgressionManager.DebugState = 2;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0f;
        }

        // G held for the given frames; returns what was printed (the HUD messages).
        private static string PressG(int frames)
        {
            var output = new StringWriter();
            TextWriter before = System.Console.Out;
            System.Console.SetOut(output);
            EngineHost.PressKey(KeyCode.G);
            EngineHost.Step(frames);
            EngineHost.ReleaseKey(KeyCode.G);
            EngineHost.Step();
            System.Console.SetOut(before);
            return output.ToString();
        }

        private bool IsBat() => player.GetSEMan().HaveStatusEffect("SE_BatForm".GetStableHashCode());

        [Fact]
        public void APiecePlacedWithTheShrinkHammerTakesItsFactor()
        {
            player = RaceWorld.Start(dir);
            ShrinkHammerConfig.Bind(new ConfigFile(Path.Combine(dir, "shrink.cfg"), true));
            ShrinkHammerItem.Register();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            player.EquipItem(player.GetInventory().AddItem(ShrinkHammerItem.PrefabName, 1, 1, 0, 0L, ""));
            ShrinkHammerConfig.ScaleFactor.Value = 0.9f;

            Assert.True(player.TryPlacePiece(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>()));
            Piece placed = UnityEngine.Object.FindObjectsOfType<Piece>().Single(p => p.name == "piece_workbench(Clone)");
            Assert.Equal(0.9f, placed.transform.localScale.x, 3);
        }

        [Fact]
        public void TheBatKeepsItsSizeBesideTheSkeleton()
        {
            NightAswid();
            PressG(150);
            Assert.True(IsBat());
            EngineHost.Step(50);
            Assert.Equal(Vector3.one * 0.05f, player.transform.localScale);
        }

        [Fact]
        public void AHitLocksTheBatFormForAWhile()
        {
            NightAswid();
            var hit = new HitData();
            hit.m_damage.m_slash = 5f;
            player.Damage(hit);
            EngineHost.Step(50);
            Assert.Contains("bat_combat_lock", PressG(10));
            Assert.False(IsBat());

            EngineHost.Step(150);
            Assert.DoesNotContain("bat_combat_lock", PressG(150));
            Assert.True(IsBat());
        }
    }
}

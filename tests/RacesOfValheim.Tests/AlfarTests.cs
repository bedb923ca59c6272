using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    public class AlfarTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-alfar-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            BossProgressionManager.DebugState = -1;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private Player Start()
        {
            TestWorld.Start();
            Paths.ConfigPath = dir;
            new GameObject("BepInEx_Plugin").AddComponent<global::RacesOfValheim.RacesOfValheim>();
            new Harmony(global::RacesOfValheim.RacesOfValheim.PluginGUID).UnpatchAll(global::RacesOfValheim.RacesOfValheim.PluginGUID);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            player.OnSpawned();
            player.m_customData["Race"] = "Alfar";
            go.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Alfar");
            return player;
        }

        [Fact]
        public void Explore()
        {
            Player player = Start();
            EngineHost.Step(10);
            System.Console.WriteLine("exceptions " + EngineHost.ExceptionCount);
            Terminal.RunLine("alfarstatus");
            Terminal.RunLine("alfareitr full");
            Terminal.RunLine("alfarhp 5");
            Terminal.RunLine("alfarreset");
            Terminal.RunLine("alfarprobe");
            foreach (var n in new[] { "AlfarNexus", "AlfarDrone", "AlfarGrafvaettir", "AlfarSigil", "AlfarLjosgard", "AlfarPrismavard", "AlfarInngangskista", "AlfarEldividarkista", "AlfarNeistvordr" })
                System.Console.WriteLine(n + " " + (ZNetScene.instance.GetPrefab(n) != null));
            System.Console.WriteLine("max eitr " + player.GetMaxEitr() + " eitr " + player.GetEitr() + " hp " + player.GetHealth());
        }
    }
}

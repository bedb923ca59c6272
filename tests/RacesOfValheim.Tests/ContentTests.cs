/*
 * Checks that a Skeleton player who takes a killing blow starts to rise instead of dying, in a
 * world with the vanilla content and the Skeleton race's assets registered. While it rises, its
 * costume's animator has "wakeup" set and further blows leave its health full. After the rise
 * ends, damage lowers its health again.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Rules that rest on data of the game's placeholder content.
    public class ContentTests : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh folder named by a new GUID, so the config file of one run is
        /// never shared with another.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-content-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The tier override is static and would outlive this world; -1 is the value
            // RaceWorld.Start also sets.
            BossProgressionManager.DebugState = -1;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static HitData Blow(float blunt)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            return hit;
        }

        [Fact]
        public void ARaisedSkeletonRisesInTheHildirModelAndTakesNoDamageUntilRisen()
        {
            Player player = TestWorld.Start();
            RaceTests.BindAll(new ConfigFile(Path.Combine(dir, "rov.cfg"), true));
            GameHost.LoadVanillaContent();
            new GameObject("RacesOfValheim").AddComponent<SkeletonRace>().CreateModAssets();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // A model looked up by an earlier world without the placeholders is remembered as missing.
            Traverse.Create(typeof(SkeletonRise)).Field("templates").GetValue<IDictionary>().Clear();
            // Forces progression tier 6 for the race rules that the blows below depend on.
            BossProgressionManager.DebugState = 6;
            player.m_customData["Race"] = "Skeleton";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Skeleton");
            // Steps the engine so the race's per-frame update sees the race on both the custom
            // data and the ZDO before the first blow.
            EngineHost.Step(3);

            // 5000 blunt is far above the player's health, so this blow would kill; the assertions
            // show it starts the rise instead.
            player.Damage(Blow(5000f));
            Assert.True(SkeletonRise.IsRising(player));
            Assert.True(player.transform.Find("SkeletonRiseCostume").GetComponentInChildren<Animator>().GetBool("wakeup"));
            player.Damage(Blow(10f));
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());

            // After 200 steps the rise is over, and only then does a 10-point blow lower health.
            EngineHost.Step(200);
            Assert.False(SkeletonRise.IsRising(player));
            player.Damage(Blow(10f));
            Assert.True(player.GetHealth() < player.GetMaxHealth());
        }
    }
}

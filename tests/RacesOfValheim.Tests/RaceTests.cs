using System;
using System.IO;
using BepInEx.Configuration;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The race core: kin truce and grudges, claws, reserved stations, ships, eye height, thralls.
    public class RaceTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-race-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            BossProgressionManager.DebugState = -1;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private ConfigFile config;

        // Every config the Player.Update patches read (the Alfar ones are not bound by Awake yet).
        private ConfigFile Config()
        {
            if (config != null) return config;
            config = new ConfigFile(Path.Combine(dir, "rov.cfg"), true);
            BindAll(config);
            return config;
        }

        internal static void BindAll(ConfigFile config)
        {
            AswidConfig.Bind(config);
            DraughConfig.Bind(config);
            DvergarConfigManagement.Bind(config);
            FenrirConfig.Bind(config);
            FurlingConfig.Bind(config);
            SkadiConfig.Bind(config);
            SkeletonConfig.Bind(config);
            SvermConfigManagement.Bind(config);
            TrentaConfigManagement.Bind(config);
            TrolConfig.Bind(config);
            WarVultureConfig.Bind(config);
            TrolsHammerConfig.Bind(config);
            ButlerConfig.Bind(config);
            RaceClawsConfig.Bind(config);
            FactionsConfig.Bind(config);
            DebugConfig.Bind(config);
            AlfarConfig.Bind(config);
            AlfarPowerConfig.Bind(config);
            AlfarNexusConfig.Bind(config);
        }

        // A networked local player of the race: the race in both the saved data and the ZDO.
        private Player LocalPlayer(string race)
        {
            Config();
            return NetPlayer(race);
        }

        internal static Player NetPlayer(string race)
        {
            TestWorld.Start();
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            player.OnSpawned();
            if (race != null)
            {
                player.m_customData["Race"] = race;
                go.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", race);
            }
            return player;
        }

        internal static Character Monster(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            Humanoid monster = go.AddComponent<Humanoid>();
            monster.m_faction = Character.Faction.ForestMonsters;
            go.AddComponent<MonsterAI>();
            monster.SetMaxHealth(1000f);
            monster.SetHealth(1000f);
            return monster;
        }

        private static void Strike(Player player, Character monster)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(player);
            monster.Damage(hit);
        }

        [Fact]
        public void KinOfThePlayersRaceAreNotEnemies()
        {
            Player aswid = LocalPlayer("Aswid");
            Character boar = Monster("Boar", Vector3.zero);

            BossProgressionManager.DebugState = 1;
            Assert.True(BaseAI.IsEnemy(boar, aswid));
            BossProgressionManager.DebugState = 2; // boars join Aswid's kin from state 2
            Assert.False(BaseAI.IsEnemy(boar, aswid));
            Assert.False(BaseAI.IsEnemy(aswid, boar));

            Character seeker = Monster("SeekerBrute", Vector3.zero);
            Character bonemass = Monster("Bonemass_tick", Vector3.zero);
            aswid.m_customData["Race"] = "Sverm";
            aswid.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Sverm");
            Assert.False(BaseAI.IsEnemy(seeker, aswid));
            Assert.True(BaseAI.IsEnemy(bonemass, aswid)); // bonemass is never kin
            Assert.True(BaseAI.IsEnemy(boar, aswid));

            aswid.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            aswid.m_customData.Remove("Race");
            Assert.True(BaseAI.IsEnemy(seeker, aswid));
        }

        [Fact]
        public void StruckKinHoldAGrudgeUntilItRunsOut()
        {
            Player fenrir = LocalPlayer("Fenrir");
            FactionsConfig.GrudgeDuration.Value = 2f;
            Character cultist = Monster("Cultist", Vector3.zero);
            Assert.False(BaseAI.IsEnemy(cultist, fenrir));

            Strike(fenrir, cultist);
            Assert.True(BaseAI.IsEnemy(cultist, fenrir));
            EngineHost.Step(90);
            Assert.True(BaseAI.IsEnemy(cultist, fenrir));
            EngineHost.Step(20);
            Assert.False(BaseAI.IsEnemy(cultist, fenrir));

            // With the truce off, kin are enemies as the game has them, and a hit keeps no grudge.
            FactionsConfig.HostilityEnabled.Value = false;
            Assert.True(BaseAI.IsEnemy(cultist, fenrir));
            Strike(fenrir, cultist);
            FactionsConfig.HostilityEnabled.Value = true;
            Assert.False(BaseAI.IsEnemy(cultist, fenrir));
        }

        [Fact]
        public void AGrudgeSpreadsToKinNearbyOnly()
        {
            Player fenrir = LocalPlayer("Fenrir");
            Character struck = Monster("Cultist", Vector3.zero);
            Character near = Monster("Ulv", new Vector3(5f, 0f, 0f));
            Character far = Monster("Ulv", new Vector3(50f, 0f, 0f));
            Character stranger = Monster("Greydwarf", new Vector3(3f, 0f, 0f));

            Strike(fenrir, struck);

            Assert.True(RaceGrudge.Holds(struck, fenrir));
            Assert.True(RaceGrudge.Holds(near, fenrir));
            Assert.True(BaseAI.IsEnemy(near, fenrir));
            Assert.False(RaceGrudge.Holds(far, fenrir));
            Assert.False(BaseAI.IsEnemy(far, fenrir));
            Assert.False(RaceGrudge.Holds(stranger, fenrir));

            // Another player is not the one the grudge is against.
            var other = new GameObject("Other");
            other.AddComponent<ZNetView>();
            Assert.False(RaceGrudge.Holds(struck, other.AddComponent<Player>()));
        }

        [Fact]
        public void OnlyTheSelfSizingRacesManageTheirOwnScale()
        {
            foreach (string race in new[] { "Trol", "Furling", "Dvergar", "Trenta", "Alfar", "Sverm" })
            {
                Assert.True(RaceScale.ManagesOwnScale(race));
            }
            foreach (string race in new[] { null, "", "Human", "Skadi", "Fenrir", "trol", "Trol " })
            {
                Assert.False(RaceScale.ManagesOwnScale(race));
            }
        }

        [Fact]
        public void ReservedStationsCanOnlyBeBuiltByTheirRaces()
        {
            Player player = LocalPlayer("Skeleton");
            Piece table = new GameObject("ServantTable").AddComponent<Piece>();
            Piece totem = new GameObject("TrolWarTotem").AddComponent<Piece>();
            Piece bench = new GameObject("piece_workbench").AddComponent<Piece>();

            Assert.True(player.HaveRequirements(table, Player.RequirementMode.CanBuild));
            Assert.False(player.HaveRequirements(totem, Player.RequirementMode.CanBuild));
            Assert.True(player.HaveRequirements(totem, Player.RequirementMode.IsKnown));
            Assert.True(player.HaveRequirements(bench, Player.RequirementMode.CanBuild));

            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Skadi");
            Assert.True(player.HaveRequirements(table, Player.RequirementMode.CanBuild));
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Trol");
            Assert.False(player.HaveRequirements(table, Player.RequirementMode.CanBuild));
            Assert.True(player.HaveRequirements(totem, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void FiguresMountedOnAShipTakeNoDamage()
        {
            Player player = LocalPlayer(null);
            Character archer = Monster("Skeleton", Vector3.zero);
            Character walker = Monster("Skeleton", Vector3.zero);
            archer.gameObject.AddComponent<ShipMount>();

            Strike(player, archer);
            Strike(player, walker);

            Assert.Equal(1000f, archer.GetHealth());
            Assert.True(walker.GetHealth() < 1000f);
        }

        [Fact]
        public void TheEyeAndReachFollowTheBodysHeight()
        {
            Player player = LocalPlayer(null);
            var eye = new GameObject("eye").transform;
            eye.SetParent(player.transform, false);
            eye.localPosition = new Vector3(0f, 1.6f, 0.1f);
            var visual = new GameObject("Visual");
            visual.transform.SetParent(player.transform, false);
            player.m_eye = eye;
            player.m_visual = visual;
            player.m_maxInteractDistance = 2f;

            visual.transform.localScale = new Vector3(1f, 1.5f, 1f);
            EngineHost.Step(2);
            Assert.Equal(2.4f, eye.localPosition.y, 3);
            Assert.Equal(0.15f, eye.localPosition.z, 3);
            Assert.Equal(3f, player.m_maxInteractDistance, 3);

            // Smaller bodies lower the eye, but the reach never drops below the rest value.
            visual.transform.localScale = new Vector3(1f, 0.5f, 1f);
            EngineHost.Step();
            Assert.Equal(0.8f, eye.localPosition.y, 3);
            Assert.Equal(2f, player.m_maxInteractDistance, 3);

            // An eye inside the scaled visual already follows it and is left alone.
            eye.SetParent(visual.transform, false);
            eye.localPosition = new Vector3(0f, 1f, 0f);
            EngineHost.Step();
            Assert.Equal(1f, eye.localPosition.y, 3);
        }

        private static RaisedThrall Thrall(string race, Vector3 position)
        {
            Character body = Monster("DraughThrall_Draugr", position);
            body.m_faction = Character.Faction.Undead;
            RaisedThrall thrall = body.gameObject.AddComponent<RaisedThrall>();
            thrall.m_commandingRace = race;
            thrall.Bind(position);
            return thrall;
        }

        [Fact]
        public void InteractingWithAThrallCyclesFollowWaitHome()
        {
            Player player = LocalPlayer("Draugh");
            RaisedThrall thrall = Thrall("Draugh", new Vector3(2f, 0f, 0f));
            var child = new GameObject("collider");
            child.transform.SetParent(thrall.transform, false);

            player.Interact(child, false, false);
            Assert.True(thrall.IsFollowing(player));
            Assert.False(thrall.IsWaiting);

            thrall.transform.position = new Vector3(8f, 0f, 3f);
            player.Interact(thrall.gameObject, false, false);
            Assert.False(thrall.IsFollowing(player));
            Assert.Equal(new Vector3(8f, 0f, 3f), thrall.WaitPoint.Value);

            player.Interact(thrall.gameObject, false, false);
            Assert.False(thrall.IsFollowing(player));
            Assert.False(thrall.IsWaiting);

            // A thrall of another race refuses the order.
            RaisedThrall foreign = Thrall("Skeleton", new Vector3(3f, 0f, 0f));
            player.Interact(foreign.gameObject, false, false);
            Assert.False(foreign.IsFollowing(player));
        }

        [Fact]
        public void EmotesOrderTheThrallsInRange()
        {
            Player player = LocalPlayer("Draugh");
            RaisedThrall near = Thrall("Draugh", new Vector3(10f, 0f, 0f));
            RaisedThrall far = Thrall("Draugh", new Vector3(40f, 0f, 0f));
            RaisedThrall foreign = Thrall("Skeleton", new Vector3(5f, 0f, 0f));

            player.StartEmote("ComeHere");
            Assert.True(near.IsFollowing(player));
            Assert.False(far.IsFollowing(player));
            Assert.False(foreign.IsFollowing(player));

            player.StartEmote("thumbsup");
            Assert.False(near.IsFollowing(player));
            Assert.True(near.IsWaiting);

            player.StartEmote("wave");
            Assert.False(near.IsWaiting);

            player.StartEmote("dance");
            Assert.False(near.IsFollowing(player));
            Assert.False(near.IsWaiting);
        }
    }
}

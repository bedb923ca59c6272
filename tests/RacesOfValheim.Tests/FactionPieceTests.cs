/*
 * RaceWorld holds the world setup shared by several test classes: the player, the vanilla content,
 * the bound config, and the player's race on its custom data and ZDO. The tests check the faction
 * truce. Mobs of a faction allied to the player's race are no enemy until they hold a grudge, and
 * turning hostility off makes them enemies again. A thrall keeps its commanding race's truce with
 * wild wolves, and allied mobs do no damage to a piece whose ZDO records its builder's race.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The world for the Fenrir, faction, Furling and piece tests: the vanilla content, the test world's player, and every
    // config entry bound as the plugin's Awake binds them.
    internal static class RaceWorld
    {
        /// <summary>
        /// The player and vanilla content come before the config is bound, and DebugState is reset
        /// to -1 after it; a null race leaves the race unset.
        /// </summary>
        public static Player Start(string dir, string race = null)
        {
            Player player = TestWorld.Start();
            GameHost.LoadVanillaContent();
            // The second argument makes BepInEx save the file at once, which is why each test
            // class gives it its own folder.
            var config = new ConfigFile(Path.Combine(dir, "rov.cfg"), true);
            RaceTests.BindAll(config);
            BossProgressionManager.DebugState = -1;
            if (race != null)
            {
                SetRace(player, race);
            }
            return player;
        }

        // As the race menu sets it: in the player's custom data and published on its ZDO.
        public static void SetRace(Player player, string race)
        {
            player.m_customData["Race"] = race;
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", race);
        }

        // A live object with its net view first, as a spawned prefab has.
        public static T Spawn<T>(string name, Vector3 position) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = position;
            // ZNetView is added before T, so a T that reads its net view in Awake finds one.
            go.AddComponent<ZNetView>();
            return go.AddComponent<T>();
        }

        public static Humanoid Creature(string name, Character.Faction faction, Vector3 position)
        {
            // The MonsterAI gives BaseAI.IsEnemy and GetBaseAI an AI to work with; the faction
            // decides the truce.
            Humanoid creature = Spawn<Humanoid>(name, position);
            creature.m_faction = faction;
            creature.gameObject.AddComponent<MonsterAI>();
            return creature;
        }
    }

    public class FactionPieceTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-faction-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void OwnFactionMobsKeepTheTruceUntilStruckOtherFactionsDoNot()
        {
            Player player = RaceWorld.Start(dir, "Trol");
            Humanoid greydwarf = RaceWorld.Creature("Greydwarf", Character.Faction.ForestMonsters, Vector3.zero);
            Humanoid draugr = RaceWorld.Creature("Draugr", Character.Faction.Undead, Vector3.zero);

            // A Trol is at peace with ForestMonsters: both the static check and the greydwarf's
            // own AI find no enemy, while the Undead draugr is one.
            Assert.False(BaseAI.IsEnemy(greydwarf, player));
            Assert.False(greydwarf.GetBaseAI().IsEnemy(player));
            Assert.True(BaseAI.IsEnemy(draugr, player));

            // A Draugh is at peace with the swamp's dead, not with the forest.
            RaceWorld.SetRace(player, "Draugh");
            Assert.True(BaseAI.IsEnemy(greydwarf, player));
            Assert.False(BaseAI.IsEnemy(draugr, player));

            // A struck mob holds a grudge against the one who hit it.
            RaceGrudge.Remember(draugr, player);
            Assert.True(BaseAI.IsEnemy(draugr, player));
        }

        [Fact]
        public void WithTheTruceOffEveryMobIsAsVanilla()
        {
            Player player = RaceWorld.Start(dir, "Trol");
            Humanoid greydwarf = RaceWorld.Creature("Greydwarf", Character.Faction.ForestMonsters, Vector3.zero);
            // The switch is read at check time, so turning it off after the mob exists makes the
            // greydwarf an enemy again.
            FactionsConfig.HostilityEnabled.Value = false;

            Assert.True(BaseAI.IsEnemy(greydwarf, player));
        }

        [Fact]
        public void AThrallKeepsItsRacesTruceWithWildKinUntilOneHoldsAGrudge()
        {
            Player player = RaceWorld.Start(dir, "Fenrir");
            Humanoid packWolf = RaceWorld.Creature("FenrirPack_Wolf", Character.Faction.ForestMonsters, Vector3.zero);
            // The pack wolf is tamed and marked as a thrall commanded by the Fenrir race.
            packWolf.SetTamed(true);
            packWolf.gameObject.AddComponent<RaisedThrall>().m_commandingRace = "Fenrir";
            Humanoid wildWolf = RaceWorld.Creature("Wolf", Character.Faction.ForestMonsters, Vector3.zero);
            Humanoid troll = RaceWorld.Creature("Troll", Character.Faction.ForestMonsters, Vector3.zero);

            // The truce holds in both directions between the thrall and the wild wolf; the troll
            // shares their faction yet stays an enemy, so faction alone does not decide it.
            Assert.False(BaseAI.IsEnemy(packWolf, wildWolf));
            Assert.False(BaseAI.IsEnemy(wildWolf, packWolf));
            Assert.True(BaseAI.IsEnemy(packWolf, troll));

            // A grudge the wild wolf holds against the player also ends its truce with the
            // player's thrall.
            RaceGrudge.Remember(wildWolf, player);
            Assert.True(BaseAI.IsEnemy(packWolf, wildWolf));
        }

        [Fact]
        public void APieceIsSparedByMobsAlliedToItsBuildersRace()
        {
            Player player = RaceWorld.Start(dir, "Trol");
            // The template piece sits under an inactive holder, so it stays out of the live world
            // as a prefab would; only the placed copy has no parent.
            var holder = new GameObject("prefabs");
            holder.SetActive(false);
            Piece prefab = RaceWorld.Spawn<Piece>("wood_wall", Vector3.zero);
            prefab.gameObject.AddComponent<WearNTear>();
            prefab.transform.SetParent(holder.transform);

            Assert.True(player.PlacePiece(prefab, new Vector3(5f, 0f, 0f), Quaternion.identity, false, false));
            WearNTear wall = null;
            // The placed wall is told apart from the template by having no parent.
            foreach (WearNTear w in UnityEngine.Object.FindObjectsOfType<WearNTear>())
            {
                if (w.transform.parent == null) wall = w;
            }
            // Placing the piece writes the builder's race onto the new piece's ZDO.
            Assert.Equal("Trol", wall.GetComponent<ZNetView>().GetZDO().GetString(FactionPieceTruce.BuilderRaceKey, ""));

            float full = wall.GetHealthPercentage();
            var hit = new HitData();
            hit.m_damage.m_blunt = 20f;
            // A ForestMonsters attacker is allied to a Trol builder, so the wall takes none of the
            // 20 blunt.
            hit.SetAttacker(RaceWorld.Creature("Greydwarf", Character.Faction.ForestMonsters, Vector3.zero));
            wall.Damage(hit);
            Assert.Equal(full, wall.GetHealthPercentage());

            // The same hit from an Undead attacker does lower the wall's health.
            hit.SetAttacker(RaceWorld.Creature("Draugr", Character.Faction.Undead, Vector3.zero));
            wall.Damage(hit);
            Assert.True(wall.GetHealthPercentage() < full);
        }
    }
}

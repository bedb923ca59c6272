using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Trenta's diet and passives, and the War Vulture.
    public class TrentaVultureTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-trenta-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            BossProgressionManager.DebugState = -1;
            if (WarVultureMount.Active != null) UnityEngine.Object.DestroyImmediate(WarVultureMount.Active);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A local player of the race, the vanilla placeholders and the content CreateAllModAssets registers.
        private Player Player(string race, int state)
        {
            Player player = TrolTests.Trol(dir, state, race);
            GameHost.LoadVanillaContent();
            new GameObject("RacesOfValheim").AddComponent<TrentaRace>().CreateModAssets();
            WarVultureItem.Register();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            return player;
        }

        private static ItemDrop.ItemData Give(Player player, string name, int amount = 1)
        {
            return player.GetInventory().AddItem(name, amount, 1, 0, 0L, "");
        }

        private static Player.Food Eaten(Player player, string prefab)
        {
            return player.GetFoods().Find(f => f.m_item.m_dropPrefab != null && f.m_item.m_dropPrefab.name == prefab);
        }

        [Fact]
        public void ATrentaEatsOnlyWhatGrowsForLongerAndAwakensSeedsFromState2()
        {
            Player player = Player("Trenta", 1);
            ItemDrop.ItemData meat = Give(player, "CookedMeat");
            player.UseItem(player.GetInventory(), meat, true);
            Assert.True(player.GetInventory().ContainsItem(meat));
            Assert.Empty(player.GetFoods());

            ItemDrop.ItemData berries = Give(player, "Blueberries");
            float burn = berries.m_shared.m_foodBurnTime;
            player.UseItem(player.GetInventory(), berries, true);
            Assert.Equal(burn * 2f, Eaten(player, "Blueberries").m_time);
            Assert.Equal(burn, berries.m_shared.m_foodBurnTime);

            // Seeds stay seeds until state 2; then one is eaten as its awakened food.
            ItemDrop.ItemData seeds = Give(player, "BeechSeeds", 3);
            player.UseItem(player.GetInventory(), seeds, true);
            Assert.Equal(3, player.GetInventory().CountItems(seeds.m_shared.m_name));
            BossProgressionManager.DebugState = 2;
            player.UseItem(player.GetInventory(), seeds, true);
            Assert.Equal(2, player.GetInventory().CountItems(seeds.m_shared.m_name));
            Player.Food awakened = Eaten(player, "TrentaAwakened_BeechSeeds");
            Assert.Equal(35f, awakened.m_health);
            Assert.Equal(1200f * 2f, awakened.m_time);

            // Other races eat meat as the game has it.
            player.m_customData["Race"] = "Human";
            player.UseItem(player.GetInventory(), meat, true);
            Assert.NotNull(Eaten(player, "CookedMeat"));
        }

        private static void Hit(Character target, Character attacker, Action<HitData> damage)
        {
            var hit = new HitData();
            damage(hit);
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        [Fact]
        public void TrentasBarkResistsLightningBurnsEasilyAndFromState4ShrugsOffPoisonAndRain()
        {
            Player player = Player("Trenta", 4);
            EngineHost.Step();
            player.SetMaxHealth(500f);
            player.SetHealth(500f);
            Assert.True(player.GetSEMan().HaveStatusEffect(TrentaConfig.StatsSE.GetStableHashCode()));

            Character boar = RaceTests.Monster("Boar", Vector3.zero);
            Hit(player, boar, h => h.m_damage.m_lightning = 10f);
            Assert.Equal(495f, player.GetHealth(), 3);
            Hit(player, boar, h => h.m_damage.m_fire = 10f);
            Assert.Equal(480f, player.GetHealth(), 3);
            Hit(player, boar, h => h.m_damage.m_poison = 10f);
            Assert.Equal(480f, player.GetHealth(), 3);

            Assert.Null(player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true));
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
            BossProgressionManager.DebugState = 3;
            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            Assert.True(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
        }

        [Fact]
        public void FromState5ATrentaReflectsAShareOfEveryHit()
        {
            Player player = Player("Trenta", 4);
            player.SetMaxHealth(500f);
            player.SetHealth(500f);
            Character boar = RaceTests.Monster("Boar", Vector3.zero);
            Hit(player, boar, h => h.m_damage.m_blunt = 50f);
            Assert.Equal(1000f, boar.GetHealth());

            BossProgressionManager.DebugState = 5;
            Hit(player, boar, h => h.m_damage.m_blunt = 50f);
            Assert.Equal(1000f - 50f * 0.2f, boar.GetHealth(), 3);
        }

        private static bool HasVultureRecipe(Player player)
        {
            var recipes = new List<Recipe>();
            player.GetAvailableRecipes(ref recipes);
            return recipes.Exists(r => r.m_item != null && r.m_item.gameObject.name == WarVultureItem.PrefabName);
        }

        [Fact]
        public void TheWarVultureIsForItsRacesAndACastMountsForFreeAndLandsNearTheGround()
        {
            Player player = Player("Trol", 1);
            Assert.False(HasVultureRecipe(player));
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Furling");
            player.m_customData["Race"] = "Furling";
            Assert.True(HasVultureRecipe(player));

            player.transform.position = new Vector3(0f, 80f, 0f);
            ItemDrop.ItemData staff = Give(player, WarVultureItem.PrefabName);
            player.EquipItem(staff);
            float stamina = player.GetStamina();
            Assert.True(player.StartAttack(null, false));
            EngineHost.Step(20);
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            Assert.True(zdo.GetBool(WarVultureMount.MountedKey, false));
            Assert.True(WarVultureMount.IsRiding(player));
            Assert.Equal(stamina, player.GetStamina());
            EngineHost.Step(30);

            // The attack button starts the descent; the bird lets go within reach of the ground (32 m here).
            player.transform.position = new Vector3(0f, 40f, 0f);
            EngineHost.PressKey(KeyCode.Mouse0);
            EngineHost.Step();
            EngineHost.ReleaseKey(KeyCode.Mouse0);
            EngineHost.Step(5);
            Assert.True(WarVultureMount.IsRiding(player));
            player.transform.position = new Vector3(0f, 32.5f, 0f);
            EngineHost.Step();
            Assert.False(WarVultureMount.IsRiding(player));
            Assert.False(zdo.GetBool(WarVultureMount.MountedKey, false));
        }
    }
}

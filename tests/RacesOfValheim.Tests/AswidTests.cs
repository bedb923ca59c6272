/*
 * Checks the Aswid race against a running engine host. Each test starts a fresh local player in
 * its own temporary folder, registers the Aswid content and forces a progression state. It then
 * drives frames, key presses, the network clock and RPCs, and reads back recipes, foods, status
 * effects, scale and ZDO values. The tests share the player field and several statics (DebugState,
 * the extra food table, the config entries), which is why Dispose resets some of them. Console
 * output is captured where a test needs the HUD messages printed during frames.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Aswid: the blood content (essence, potions, the fermenter), the devour foods, the bat form, domination, and
    // the build scale of the hammers.
    public class AswidTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so saves and config files from one test never
        /// reach the next; Dispose deletes it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-aswid-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by StartAswid or by a test that starts its own world; Has and Give read it, so one
        /// of those must run first.
        /// </summary>
        private Player player;

        public void Dispose()
        {
            // DebugState is static and -1 returns it to world progression; without this, the next
            // test would inherit the forced state.
            BossProgressionManager.DebugState = -1;
            // ExtraFoods is a static table keyed by player, so entries from a finished test would
            // otherwise survive into the next one.
            AswidFoodManager.ExtraFoods.Clear();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A local Aswid at the given state, with the Aswid content registered as CreateAllModAssets does and the
        // race component ticking.
        private void StartAswid(int state, string race = "Aswid")
        {
            player = RaceWorld.Start(dir, race);
            // The Troll's health is pinned to 600 before the Aswid assets are created, which makes
            // the Troll devour food a fixed number (45 cap, then 16.2 health / 24.3 stamina in the
            // food test).
            PrefabManager.Cache.GetPrefab<GameObject>("Troll").GetComponent<Character>().m_health = 600f;
            new GameObject("RacesOfValheim").AddComponent<AswidRace>().CreateModAssets();
            // This is raised only after CreateModAssets, in the same order as in game, so anything
            // the assets wait for on this event runs before the tests look up recipes and foods.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // The state is forced last, so it already holds on the first frame a test steps.
            BossProgressionManager.DebugState = state;
        }

        /// <summary>
        /// Finds the one recipe whose output prefab has this name (Single throws on none or
        /// several) and formats it as "amount name, ..." followed by " at " and the station name,
        /// e.g. "5 BloodEssence at " plus the mead-ketill name.
        /// </summary>
        private static string Cost(string item)
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == item);
            return string.Join(", ", recipe.m_resources.Select(q => q.m_amount + " " + q.m_resItem.name))
                + " at " + recipe.m_craftingStation.name;
        }

        /// <summary>
        /// Status effects are looked up by the stable hash of their name, so the name is hashed the
        /// same way here.
        /// </summary>
        private bool Has(string se) => player.GetSEMan().HaveStatusEffect(se.GetStableHashCode());

        /// <summary>
        /// Adds one item of the prefab. It returns the stack found by the item's shared name, or
        /// null when the inventory refuses it.
        /// </summary>
        private ItemDrop.ItemData Give(string prefab)
        {
            return player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1) ? player.GetInventory().GetItem(
                ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : null;
        }

        [Fact]
        public void BloodEssenceAndPotionsAreCraftedAtTheMeadKetill()
        {
            StartAswid(1);
            Assert.Equal("5 BloodEssence at " + CraftingStations.MeadKetill, Cost("SuperiorBloodEssence"));
            Assert.Equal("3 BloodEssence, 5 Blueberries, 5 MushroomYellow at " + CraftingStations.MeadKetill,
                Cost(AswidBloodPotions.BaseName));
            Assert.Equal("3 SuperiorBloodEssence, 5 Sap, 5 Cloudberry at " + CraftingStations.MeadKetill,
                Cost(AswidBloodPotions.SuperiorBaseName));
            // These are the health values of the two essences when eaten: 60 for the plain one, 80
            // for the superior one.
            Assert.Equal(60f, ObjectDB.instance.GetItemPrefab("BloodEssence").GetComponent<ItemDrop>().m_itemData.m_shared.m_food);
            Assert.Equal(80f, ObjectDB.instance.GetItemPrefab("SuperiorBloodEssence").GetComponent<ItemDrop>().m_itemData.m_shared.m_food);

            // The refinery piece is on the hammer, and every local player knows it on spawn.
            Piece refinery = ZNetScene.instance.GetPrefab("AswidBloodRefinery").GetComponent<Piece>();
            // The refinery has to be one of the vanilla Hammer's build pieces rather than sit on a
            // separate tool.
            Assert.Contains(refinery.gameObject, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.Equal(new[] { "1 BloodCore", "20 Stone", "10 Bronze" },
                refinery.m_resources.Select(q => q.m_amount + " " + q.m_resItem.name));
        }

        [Fact]
        public void ABloodBrewFermentsFourTimesFasterAndTapsFiveBottles()
        {
            StartAswid(1);
            GameObject barrel = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fermenter"), Vector3.zero, Quaternion.identity);
            // ButlerStation wraps the fermenter so it can be filled, queried and tapped through
            // the same calls as any other work station.
            ButlerStation station = ButlerStation.From(barrel);
            Assert.True(station.Accepts(AswidBloodPotions.BaseName));
            Assert.False(station.Accepts("BloodEssence"));
            station.Add(AswidBloodPotions.BaseName);
            Assert.True(station.HasWork);
            // A fermenter holds a single brew, so one Add leaves no free slot.
            Assert.Equal(0, station.FreeSlots);
            Assert.True(AswidBloodPotions.IsBloodBrew(barrel.GetComponent<Fermenter>()));

            // 2400 s of fermenting take 600 s for blood.
            var clock = Traverse.Create(ZNet.instance).Field<double>("m_netTime");
            // The network clock is moved by reflection rather than by stepping frames. At 590 s
            // the 600 s blood time has not passed; 20 s more passes it.
            clock.Value += 590.0;
            Assert.False(station.HasOutput);
            clock.Value += 20.0;
            Assert.True(station.HasOutput);
            station.PullOutput(Vector3.zero);
            // Tapping spawns the bottles as ItemDrop objects in the scene, so they are counted by
            // their name prefix.
            Assert.Equal(5, UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                .Count(d => d.name.StartsWith(AswidBloodPotions.PotionName)));
            Assert.Equal(1, station.FreeSlots);

            // Other brews keep the vanilla time.
            barrel.GetComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion
            {
                m_from = ObjectDB.instance.GetItemPrefab("MeadBaseHealthMinor").GetComponent<ItemDrop>(),
                m_to = ObjectDB.instance.GetItemPrefab("MeadHealthMinor").GetComponent<ItemDrop>(),
            });
            station.Add("MeadBaseHealthMinor");
            Assert.False(AswidBloodPotions.IsBloodBrew(barrel.GetComponent<Fermenter>()));
            // 620 s would finish a blood brew. A mead still on the 2400 s time is not done yet.
            clock.Value += 620.0;
            Assert.False(station.HasOutput);
        }

        [Fact]
        public void ABloodPotionHealsOverTimeAndFillsTheStomachWithEssence()
        {
            StartAswid(8);
            // Health starts low so the full heal has room to show.
            player.SetHealth(10f);
            // The maximum is read before drinking because the heal is 5% of it; for example, a
            // maximum of 100 gives 5 healing over the effect.
            float max = player.GetMaxHealth();
            ItemDrop.ItemData potion = Give(AswidBloodPotions.PotionName);
            player.UseItem(player.GetInventory(), potion, true);
            Assert.True(Has("SE_BloodPotion"));
            // It heals 5% of the health the drinker had at most before the essence went in, over 8 s.
            var heal = (SE_Stats)player.GetSEMan().GetStatusEffect("SE_BloodPotion".GetStableHashCode());
            Assert.Equal(max * 0.05f, heal.m_healthOverTime, 3);
            Assert.Equal(8f, heal.m_ttl);
            // m_foods is private, so it is read by reflection. Drinking the potion puts three
            // essences into the three food slots.
            var foods = Traverse.Create(player).Field("m_foods").GetValue<System.Collections.Generic.List<Player.Food>>();
            Assert.Equal(new[] { "BloodEssence", "BloodEssence", "BloodEssence" }, foods.Select(f => f.m_item.m_dropPrefab.name));
            // From state 8 the feast slot is filled too.
            Assert.Equal("BloodEssence", AswidFoodManager.ExtraFoods[player].m_item.m_dropPrefab.name);

            // 500 frames are taken to outlast the 8 s effect, so the whole heal has landed and the
            // effect is gone.
            EngineHost.Step(500);
            Assert.True(player.GetHealth() >= 10f + heal.m_healthOverTime);
            Assert.False(Has("SE_BloodPotion"));
        }

        [Fact]
        public void OnlyAnAswidCanDrinkBloodEssence()
        {
            // The player is started as Fenrir. The essence must be refused both by CanConsumeItem
            // and by UseItem, and the stack count shows it was not eaten.
            StartAswid(1, "Fenrir");
            ItemDrop.ItemData essence = Give("BloodEssence");
            Assert.False(player.CanConsumeItem(essence));
            player.UseItem(player.GetInventory(), essence, true);
            Assert.Equal(1, player.GetInventory().CountItems(essence.m_shared.m_name));

            // Changing the race on the same player flips the check, with no new item given.
            RaceWorld.SetRace(player, "Aswid");
            Assert.True(player.CanConsumeItem(essence));
        }

        [Fact]
        public void TheSensesLightsGoOutWhenThePlayerIsNoLongerAswid()
        {
            StartAswid(5);
            // A greydwarf is placed 10 m from the origin. After 100 frames it carries the senses
            // light as a child object.
            Character greydwarf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), Vector3.forward * 10f, Quaternion.identity).GetComponent<Character>();
            EngineHost.Step(100);
            Assert.NotNull(greydwarf.transform.Find("AswidSensesLight"));
            RaceWorld.SetRace(player, "Fenrir");
            // Two frames after the race change, the light must already be removed.
            EngineHost.Step(2);
            Assert.Null(greydwarf.transform.Find("AswidSensesLight"));
        }

        [Fact]
        public void DevouredCorpsesFeedByTheFoodTable()
        {
            StartAswid(1);
            // A food for each creature of the table, named after its prefab.
            Assert.Equal(49, ObjectDB.instance.m_items.Count(i => i.name.StartsWith("AswidFood_")));

            // Local helper that reads a devour food's shared data by creature prefab name.
            ItemDrop.ItemData.SharedData Food(string mob) =>
                ObjectDB.instance.GetItemPrefab("AswidFood_" + mob).GetComponent<ItemDrop>().m_itemData.m_shared;
            // Greydwarf: a fixed 25, times 0.9, 60% of it moved to stamina in the early biomes.
            Assert.Equal(9f, Food("Greydwarf").m_food, 3);
            Assert.Equal(13.5f, Food("Greydwarf").m_foodStamina, 3);
            Assert.Equal(1200f, Food("Greydwarf").m_foodBurnTime);
            // Troll (600 hp): half its health, capped at 15 + 15 per biome tier (2) = 45, then 0.9 and 60%.
            Assert.Equal(16.2f, Food("Troll").m_food, 3);
            Assert.Equal(24.3f, Food("Troll").m_foodStamina, 3);
            // Wolf is cooked wolf meat, later biome: 10% to stamina.
            ItemDrop.ItemData.SharedData wolfMeat = ObjectDB.instance.GetItemPrefab("CookedWolfMeat").GetComponent<ItemDrop>().m_itemData.m_shared;
            // Wolf keeps 90% of the scaled health (0.9 × 0.9 of the meat's food). The other 10% is
            // added on top of the meat's own stamina.
            Assert.Equal(wolfMeat.m_food * 0.9f * 0.9f, Food("Wolf").m_food, 3);
            Assert.Equal(wolfMeat.m_foodStamina + wolfMeat.m_food * 0.9f * 0.1f, Food("Wolf").m_foodStamina, 3);

            // A changed setting balances every food again from its base.
            AswidConfig.DevourHealthMultiplier.Value = 1f;
            // With the multiplier at 1: 25 × 1 = 25, and 40% of it stays as health, giving 10.
            // This shows the 0.9 above was this setting.
            Assert.Equal(10f, Food("Greydwarf").m_food, 3);

            // Eating a corpse: its food goes in, once per corpse and window; a creature without a food is not eaten.
            var foods = Traverse.Create(player).Field("m_foods").GetValue<System.Collections.Generic.List<Player.Food>>();
            Character greydwarf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf")).GetComponent<Character>();
            AswidRace.TryConsumeMob(greydwarf, 100f);
            Assert.Equal("AswidFood_Greydwarf", foods.Single().m_item.m_dropPrefab.name);
            // The list is cleared so that any second feeding from the same corpse would show up as
            // a new entry.
            foods.Clear();
            AswidRace.TryConsumeMob(greydwarf, 100f);
            Assert.Empty(foods);
            Character bat = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Bat")).GetComponent<Character>();
            // Bat has no food in the table, so eating it adds nothing.
            AswidRace.TryConsumeMob(bat, 100f);
            Assert.Empty(foods);
        }
        // Runs frames with the standard output caught; returns what was printed (the HUD messages).
        private static string Frames(int frames, params KeyCode[] press)
        {
            // Keys are pressed before the frames and released in finally, with one more step
            // afterwards so the release is seen even when a frame throws.
            foreach (KeyCode key in press) EngineHost.PressKey(key);
            var output = new StringWriter();
            TextWriter before = System.Console.Out;
            // Console output is redirected so the messages printed during the frames can be
            // returned. The previous writer is restored in finally.
            System.Console.SetOut(output);
            try
            {
                EngineHost.Step(frames);
            }
            finally
            {
                System.Console.SetOut(before);
                foreach (KeyCode key in press) EngineHost.ReleaseKey(key);
                EngineHost.Step();
            }
            return output.ToString();
        }

        [Fact]
        public void TheBatFormFliesThroughTheDirectedFlightAndRevertsOnTheKey()
        {
            StartAswid(2);
            // By day a state 2 Aswid cannot take the bat form.
            Assert.Contains("sun_burns", Frames(10, KeyCode.G));
            Assert.False(Has("SE_BatForm"));

            // From state 3 the change is allowed, and the 100 frames give it time to complete.
            BossProgressionManager.DebugState = 3;
            Frames(100, KeyCode.G);
            Assert.True(Has("SE_BatForm"));
            // The form is also written to the player's ZDO. The remote-player test relies on the
            // same key to size another player.
            Assert.True(player.GetComponent<ZNetView>().GetZDO().GetBool("Aswid_IsBatForm", false));
            Assert.Equal(Vector3.one * 0.05f, player.transform.localScale);
            Assert.IsType<BatFormBehavior>(DirectedFlight.Flying);
            Assert.True(player.IsFlying());

            // Held W beats the wings at the boost speed and costs stamina per second.
            Traverse.Create(player).Field("m_onGround").SetValue(false);
            player.m_lookDir = Vector3.forward;
            EngineHost.PressKey(KeyCode.W);
            EngineHost.Step();
            float stamina = player.GetStamina();
            // One simulated second with W held, so stamina drops by exactly one second of the
            // powered cost.
            player.UpdateFlying(1f);
            EngineHost.ReleaseKey(KeyCode.W);
            Assert.Equal(AswidConfig.BatBoostSpeed.Value, player.m_flySlowSpeed);
            Assert.Equal(stamina - AswidConfig.BatPoweredStaminaPerSecond.Value, player.GetStamina(), 2);

            // The key again: back to full size, out of the flight; a cooldown then holds the next change.
            AswidConfig.BatCooldown.Value = 30f;
            Frames(50, KeyCode.G);
            Assert.False(Has("SE_BatForm"));
            Assert.False(player.GetComponent<ZNetView>().GetZDO().GetBool("Aswid_IsBatForm", true));
            Assert.Equal(Vector3.one, player.transform.localScale);
            Assert.Null(DirectedFlight.Flying);
            Assert.False(player.IsFlying());
            Frames(10, KeyCode.G);
            Assert.False(Has("SE_BatForm"));
        }

        [Fact]
        public void ADominationCooldownReadsInMinutesAndSeconds()
        {
            StartAswid(6);
            AswidThrall thrall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf")).GetComponent<AswidThrall>();
            Assert.NotNull(thrall);
            Localization.instance.AddWord("rov_msg_aswid_dominate_cooldown_m_s", "{0} m {1} s");
            // The stored time is now plus 89.5 s minus the cooldown, stored as ticks in a string.
            // About 89.5 s therefore remain, which the message shows as "1 m 30 s".
            player.m_customData["AswidEnslaveTime"] = DateTime.UtcNow.AddSeconds(89.5 - AswidConfig.EnslaveCooldown.Value).Ticks.ToString();
            var output = new StringWriter();
            TextWriter before = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                Assert.False(thrall.Interact(player, false, false));
            }
            finally
            {
                System.Console.SetOut(before);
            }
            Assert.Contains("1 m 30 s", output.ToString());

            // Ready again: the creature is dominated and follows, and the cooldown starts anew.
            player.m_customData.Remove("AswidEnslaveTime");
            Assert.True(thrall.Interact(player, false, false));
            Assert.True(thrall.GetComponent<Character>().IsTamed());
            Assert.Equal(player.gameObject, thrall.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.True(AswidRace.GetEnslaveCooldown() > 0f);

            // The thrall's lifetime runs on world time: ten seconds of frames end a ten-second thrall.
            Character body = thrall.GetComponent<Character>();
            // The lifetime is shortened after domination. The test relies on the new value
            // applying to the thrall that already exists.
            AswidConfig.ThrallLifetime.Value = 10f;
            for (int i = 0; i < 510; i++) EngineHost.Step();
            Assert.True(body.IsDead());
        }

        [Fact]
        public void ARemoteAswidIsSizedByItsOwnStateAndForm()
        {
            StartAswid(1);
            // A second player with its own ZNetView, whose race and state are set only on its ZDO.
            var go = new GameObject("RemoteAswid");
            go.AddComponent<ZNetView>();
            Player remote = go.AddComponent<Player>();
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.Set("RacesOfValheim_Race", "Aswid");
            zdo.Set("RacesOfValheim_AswidState", 8);
            EngineHost.Step();
            // State 8 gives the other player 1.1 times size, while the local player at state 1
            // stays at 1.
            Assert.Equal(Vector3.one * 1.1f, remote.transform.localScale);
            Assert.Equal(Vector3.one, player.transform.localScale);

            // A remote bat keeps the size its form gives it.
            zdo.Set("Aswid_IsBatForm", true);
            // The scale is set by hand to the bat size; the step must leave it as it is.
            remote.transform.localScale = Vector3.one * 0.05f;
            EngineHost.Step();
            Assert.Equal(Vector3.one * 0.05f, remote.transform.localScale);
        }

        [Fact]
        public void AltAndTheWheelStepTheShrinkHammersSizeWithinItsRange()
        {
            player = RaceWorld.Start(dir);
            // Only the hammer's own config is bound here, in a file inside the test folder, and no
            // race content is registered.
            ShrinkHammerConfig.Bind(new ConfigFile(Path.Combine(dir, "shrink.cfg"), true));
            ShrinkHammerItem.Register();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemDrop.ItemData hammer = player.GetInventory().AddItem(ShrinkHammerItem.PrefabName, 1, 1, 0, 0L, "");
            player.EquipItem(hammer);
            Assert.True(player.InPlaceMode());

            // Holds Alt if asked, scrolls, runs one placement update, releases Alt and returns the
            // stored scale factor after another frame.
            float Turn(float wheel, bool alt)
            {
                if (alt) EngineHost.PressKey(KeyCode.LeftAlt);
                EngineHost.Scroll(wheel);
                EngineHost.Step();
                player.UpdatePlacement(true, EngineHost.FrameSeconds);
                EngineHost.ReleaseKey(KeyCode.LeftAlt);
                EngineHost.Step();
                return ShrinkHammerConfig.ScaleFactor.Value;
            }
            Assert.Equal(1f, Turn(0.2f, true), 3);
            // A wheel step of -0.2 moves the scale down one 0.05 step.
            Assert.Equal(0.95f, Turn(-0.2f, true), 3);
            // The wheel gathers until it passes the player's scroll threshold.
            Assert.Equal(0.95f, Turn(-0.05f, true), 3);
            Assert.Equal(0.9f, Turn(-0.06f, true), 3);
            // Without Alt the wheel is left to turn the piece.
            Assert.Equal(0.9f, Turn(-0.2f, false), 3);
            // A step lands on the 0.05 grid and stays in the setting's range.
            ShrinkHammerConfig.ScaleFactor.Value = 0.27f;
            // Stepping 0.27 down would give 0.22; the result is 0.25 once the grid and the range
            // are applied.
            Assert.Equal(0.25f, Turn(-0.2f, true), 3);
            // BuildScale.For gives the same factor for the equipped hammer as the config holds.
            Assert.Equal(0.25f, BuildScale.For(hammer), 3);
        }

        [Fact]
        public void TheBloodRefineryRendersFiveBloodAndTwoBoneEveryTwentySeconds()
        {
            StartAswid(1);
            GameObject refinery = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("AswidBloodRefinery"), Vector3.zero, Quaternion.identity);
            // The behaviour is on a child object, and the ZNetView is taken from that same object.
            ZNetView nview = refinery.GetComponentInChildren<BloodRefineryBehaviour>().GetComponent<ZNetView>();
            for (int i = 0; i < 10; i++) nview.InvokeRPC("RoV_AddMeat", "RawMeat");
            nview.InvokeRPC("RoV_AddBone", "CharredBone");
            // Two bone adds, one with Stone; the bone total read back afterwards is 2.
            nview.InvokeRPC("RoV_AddBone", "Stone");
            ZDO zdo = nview.GetZDO();
            float blood = zdo.GetFloat("RoV_blood", 0f);
            Assert.True(blood >= 10f);
            Assert.Equal(2f, zdo.GetFloat("RoV_bone", 0f));

            // 60 × 21 frames is taken as just over one twenty-second cycle. It removes 5 blood and
            // uses both bone.
            EngineHost.Step(60 * 21);
            Assert.Equal(blood - 5f, zdo.GetFloat("RoV_blood", 0f));
            Assert.Equal(0f, zdo.GetFloat("RoV_bone", 0f));
            // Out of bone it stops.
            EngineHost.Step(60 * 21);
            Assert.Equal(blood - 5f, zdo.GetFloat("RoV_blood", 0f));
        }
    }
}

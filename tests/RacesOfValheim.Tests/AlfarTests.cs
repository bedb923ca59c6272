/*
 * Tests the Alfar race in a world built from scratch for each test, without the host. StartAlfar
 * starts the world and vanilla content, adds a console and a store, binds every config to a file
 * in a folder of the test's own, registers the Alfar console commands and creates the Alfar
 * content by raising the vanilla-prefabs event. It then forces a progression state, sets the race,
 * clears the cooldowns and steps one frame. Tests then eat, take hits, press keys and step frames
 * through EngineHost, run commands through Terminal, and read the Nexus store's rows through Rows,
 * Offered and Buy. Dispose restores the console, sets the forced state back to -1 and removes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Alfar: console commands, content, the eitr shield, Heimkall, the Nexus store.
    public class AlfarTests : IDisposable
    {
        /// <summary>
        /// A folder of each test's own, holding the config file that StartAlfar binds.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-alfar-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Captured when the instance is made, before StartAlfar redirects the console, so Dispose
        /// still restores the real console even after StartAlfar runs twice.
        /// </summary>
        private readonly TextWriter stdout = System.Console.Out;
        private Player player;

        public void Dispose()
        {
            System.Console.SetOut(stdout);
            // DebugState is static, so it is set back to -1 here; otherwise the state forced in
            // one test would carry into the next.
            BossProgressionManager.DebugState = -1;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // The world, its vanilla content, console and trade window, every config bound, and the Alfar joined as the
        // plugin's Awake (the console commands) and CreateAllModAssets (the content) join them; then a local Alfar.
        private Player StartAlfar(int state = 1, string race = "Alfar")
        {
            player = TestWorld.Start();
            GameHost.LoadVanillaContent();
            new GameObject("Console").AddComponent<global::Console>();
            new GameObject("Store").AddComponent<StoreGui>();
            // Every config is bound to a new file in this test's folder. Values a test changes,
            // such as GrafEitr or DroneCap, are therefore changes to that file's entries.
            RaceTests.BindAll(new ConfigFile(Path.Combine(dir, "rov.cfg"), true));
            // Registered by hand, the same way Awake registers them, so Terminal.RunLine can find
            // these five commands.
            CommandManager.Instance.AddConsoleCommand(new AlfarStatusCommand());
            CommandManager.Instance.AddConsoleCommand(new AlfarResetCommand());
            CommandManager.Instance.AddConsoleCommand(new AlfarEitrCommand());
            CommandManager.Instance.AddConsoleCommand(new AlfarHpCommand());
            CommandManager.Instance.AddConsoleCommand(new AlfarProbeCommand());
            // The handler is attached, the event is raised and the handler is detached again. Left
            // attached, a second StartAlfar in the same test (as in the food test) would run
            // CreateModAssets twice when it raises the event.
            PrefabManager.OnVanillaPrefabsAvailable += AlfarRace.CreateModAssets;
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrefabManager.OnVanillaPrefabsAvailable -= AlfarRace.CreateModAssets;
            // The progression state is forced only after the content exists; Remaining and the
            // store's offers read it at the time they are called.
            BossProgressionManager.DebugState = state;

            RaceWorld.SetRace(player, race);
            // The cooldowns and Heimkall's invulnerability are reset, since InvulnerableUntil is a
            // static field and would otherwise carry over from an earlier test.
            AlfarPowers.ResetCooldowns(player);
            AlfarHeimkall.InvulnerableUntil = 0f;
            // One frame lets per-frame work catch up with the new race; the content test relies on
            // this frame to find the passive effect already on the player.
            EngineHost.Step();
            // The console is redirected last, so only what the test itself prints is captured in
            // output.
            System.Console.SetOut(output);
            return player;
        }

        // Eats a vanilla food (20 health, 20 stamina): an Alfar draws eitr from it, and starts full.
        private void Eat(string food = "Blueberries")
        {
            player.EatFood(ObjectDB.instance.GetItemPrefab(food).GetComponent<ItemDrop>().m_itemData);
            // Refills eitr to the new maximum; after Blueberries that maximum is 20, which the
            // console test checks.
            player.AddEitr(player.GetMaxEitr());
        }

        /// <summary>
        /// A hit carrying only slash damage; Undefined is used as the type unless a test asks for
        /// Fall or Drowning.
        /// </summary>
        private static HitData Blow(float slash, HitData.HitType type = HitData.HitType.Undefined)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_hitType = type;
            return hit;
        }

        /// <summary>
        /// A spawned copy is named "prefab(...)", so it counts, and so does an object named exactly
        /// the prefab. The "(" keeps a longer name that only begins with the prefab's name from
        /// counting. Only objects with a ZNetView are looked at.
        /// </summary>
        private int Count(string prefab) =>
            UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Count(v => v.gameObject.name.StartsWith(prefab + "(") || v.gameObject.name == prefab);

        [Fact]
        public void ContentIsRegisteredWhenTheGamesContentIsReady()
        {
            StartAlfar();
            foreach (string name in new[] { "AlfarDrone", "AlfarGrafvaettir", "AlfarNeistvordr", "AlfarSteinvordr",
                                            "AlfarNexus", "AlfarInngangskista", "AlfarEldividarkista", "AlfarLjosgard", "AlfarSigil" })
            {
                Assert.True(ZNetScene.instance.GetPrefab(name) != null, name);
            }
            Assert.NotNull(ObjectDB.instance.GetStatusEffect(SE_AlfarStats.EffectName.GetStableHashCode()));
            Assert.NotNull(ObjectDB.instance.GetStatusEffect(AlfarStatusEffects.TimerName("graf").GetStableHashCode()));
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.gameObject.name == "AlfarSigil");

            // The Alfar wears the passive effect; once no longer an Alfar, it is taken off.
            Assert.True(player.GetSEMan().HaveStatusEffect(SE_AlfarStats.EffectName.GetStableHashCode()));
            // The race is read from the ZDO: changing only that value, then stepping one frame,
            // takes the passive effect off.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            EngineHost.Step();
            Assert.False(player.GetSEMan().HaveStatusEffect(SE_AlfarStats.EffectName.GetStableHashCode()));
        }

        [Fact]
        public void ConsoleCommandsReportAndSetTheAlfarsState()
        {
            StartAlfar();
            Eat();
            Assert.Equal(20f, player.GetMaxEitr());

            Assert.True(Terminal.RunLine("alfarstatus"));
            Assert.Contains("race=Alfar", output.ToString());
            Assert.Contains("Heimkall: READY", output.ToString());
            Assert.Contains("passive status effect: on", output.ToString());

            // The eitr value is clamped to the maximum: 500 gives 20. "FULL" is accepted in
            // capitals, and "lots" leaves eitr at 20 and prints the usage text.
            Terminal.RunLine("alfareitr 5");
            Assert.Equal(5f, player.GetEitr());
            Terminal.RunLine("alfareitr 500");
            Assert.Equal(20f, player.GetEitr());
            Terminal.RunLine("alfareitr 0");
            Assert.Equal(0f, player.GetEitr());
            Terminal.RunLine("alfareitr FULL");
            Assert.Equal(20f, player.GetEitr());
            Terminal.RunLine("alfareitr lots");
            Assert.Equal(20f, player.GetEitr());
            Assert.Contains("alfareitr <number|full|0>", output.ToString());

            // Health never goes below 1 through the command.
            Terminal.RunLine("alfarhp 0");
            Assert.Equal(1f, player.GetHealth());
            Assert.False(player.IsDead());
            Terminal.RunLine("alfarhp 12.5");
            Assert.Equal(12.5f, player.GetHealth());
            Terminal.RunLine("alfarhp");
            Assert.Contains("alfarhp <number>", output.ToString());

            // alfarprobe on one named prefab must report one prefab done, with no failure printed.
            Assert.True(Terminal.RunLine("alfarprobe Surtling"));
            Assert.Contains("done, 1 prefab(s)", output.ToString());
            Assert.DoesNotContain("failed", output.ToString());
        }

        [Fact]
        public void AlfarResetReadiesTheMiningDronesAndHeimkallAgain()
        {
            StartAlfar(2);
            Eat();
            // The eitr cost is lowered to 5, so that with full eitr after eating the throw is not
            // refused for lack of eitr.
            AlfarPowerConfig.GrafEitr.Value = 5f;
            player.GetInventory().AddItem("Stone", 20, 1, 0, 0L, "");
            player.GetInventory().AddItem("Flint", 20, 1, 0, 0L, "");
            int stone = player.GetInventory().CountItems("$item_stone");

            // The power fires on a key press followed by a frame; releasing the key and stepping
            // again finishes the press.
            EngineHost.PressKey(AlfarPowerConfig.GrafvaettirKey.Value.MainKey);
            EngineHost.Step();
            EngineHost.ReleaseKey(AlfarPowerConfig.GrafvaettirKey.Value.MainKey);
            EngineHost.Step();
            int thrown = Count("AlfarGrafvaettir");
            Assert.Equal(AlfarPowerConfig.GrafCount.Value, thrown);
            // The throw uses up GrafStone stones, and starts the "graf" timer that the next two
            // checks rely on.
            Assert.Equal(stone - AlfarPowerConfig.GrafStone.Value, player.GetInventory().CountItems("$item_stone"));
            Assert.True(AlfarStatusEffects.HasTimer("graf"));

            // Within the cooldown the power refuses.
            AlfarMiners.Throw(player);
            Assert.Equal(thrown, Count("AlfarGrafvaettir"));

            AlfarHeimkall.StartTimer(player);
            Assert.False(AlfarHeimkall.IsReady(player));

            // alfarreset clears both the Heimkall stamp and the "graf" timer, so the second throw
            // spawns GrafCount more miners, for twice the first count in all.
            Terminal.RunLine("alfarreset");
            Assert.True(AlfarHeimkall.IsReady(player));
            Assert.False(AlfarStatusEffects.HasTimer("graf"));
            AlfarMiners.Throw(player);
            Assert.Equal(2 * thrown, Count("AlfarGrafvaettir"));
        }

        // A mining list that ends in a comma and a space names no more deposits: a thrown grafvaettir leaves a rock
        // that is not on it standing.
        [Fact]
        public void AGrafvaettirLeavesARockOffItsListStanding()
        {
            StartAlfar(AlfarPowerConfig.GrafvaettirState);
            Eat();
            AlfarPowerConfig.GrafEitr.Value = 5f;
            // The list names copper rocks only; the trailing ", " must not add an empty entry that
            // some other rock could match.
            AlfarNexusConfig.MinerDeposits.Value = "MineRock_Copper, ";
            player.GetInventory().AddItem("Stone", 20, 1, 0, 0L, "");
            player.GetInventory().AddItem("Flint", 20, 1, 0, 0L, "");
            // A bare rock of another kind, 5 m ahead of the player, with a ZNetView, a MineRock
            // and an "area" box collider as its child.
            var rock = new GameObject("rock4_coast");
            rock.transform.position = player.transform.position + player.transform.forward * 5f;
            rock.AddComponent<ZNetView>();
            rock.AddComponent<MineRock>();
            new GameObject("area").AddComponent<BoxCollider>().transform.SetParent(rock.transform, false);

            EngineHost.PressKey(AlfarPowerConfig.GrafvaettirKey.Value.MainKey);
            EngineHost.Step();
            EngineHost.ReleaseKey(AlfarPowerConfig.GrafvaettirKey.Value.MainKey);
            // 150 frames give the miners time to reach the rock and work on it.
            EngineHost.Step(150);
            Assert.Equal(AlfarPowerConfig.GrafCount.Value, Count("AlfarGrafvaettir"));
            // Unity's overloaded null check makes a destroyed rock compare equal to null, so this
            // passes only if the rock still stands.
            Assert.True(rock != null);
        }

        [Fact]
        public void EitrTakesTheHitInsteadOfHealth()
        {
            StartAlfar();
            Eat();
            // The eitr a hit costs is its damage times ShieldRate, and lightning damage is
            // multiplied by ConductiveMultiplier first: 5 × 2 × 0.5 = 5.
            AlfarConfig.ShieldRate.Value = 0.5f;
            AlfarConfig.ConductiveMultiplier.Value = 2f;
            float health = player.GetHealth();

            // 10 slash costs 5 eitr and leaves the health whole.
            player.Damage(Blow(10f));
            Assert.Equal(health, player.GetHealth());
            Assert.Equal(15f, player.GetEitr(), 3);

            // Lightning weighs double: 5 lightning costs 5 too.
            var shock = new HitData();
            shock.m_damage.m_lightning = 5f;
            player.Damage(shock);
            Assert.Equal(10f, player.GetEitr(), 3);

            // 40 slash would cost 20: the 10 left pay for half of it, and the rest hurts.
            player.Damage(Blow(40f));
            Assert.Equal(0f, player.GetEitr());
            // The 10 eitr left covers 10 / 0.5 = 20 of the 40 damage, so the other 20 comes off
            // health.
            Assert.Equal(health - 20f, player.GetHealth(), 3);
        }

        [Fact]
        public void SoftFallDrowningAndAnOffShieldPassTheShieldBy()
        {
            StartAlfar();
            Eat();
            // Health is traced from here: 3 lost to drowning, then 4 more with the shield off (7
            // in all), then a 5-point fall once the eitr is spent (12 in all).
            float health = player.GetHealth();

            // A fall costs nothing while there is eitr.
            player.Damage(Blow(30f, HitData.HitType.Fall));
            Assert.Equal(health, player.GetHealth());
            Assert.Equal(20f, player.GetEitr());

            // Drowning is never absorbed.
            player.Damage(Blow(3f, HitData.HitType.Drowning));
            Assert.Equal(health - 3f, player.GetHealth(), 3);
            Assert.Equal(20f, player.GetEitr());

            // With the shield toggled off, eitr is kept and the hit lands.
            AlfarPowers.ToggleShield(player);
            Assert.False(AlfarPowerConfig.ShieldEnabled.Value);
            player.Damage(Blow(4f));
            Assert.Equal(health - 7f, player.GetHealth(), 3);
            Assert.Equal(20f, player.GetEitr());

            // A spent Alfar falls like anyone.
            player.UseEitr(20f);
            player.Damage(Blow(5f, HitData.HitType.Fall));
            Assert.Equal(health - 12f, player.GetHealth(), 3);
        }

        [Fact]
        public void FoodGivesEitrOnlyToAnAlfar()
        {
            StartAlfar();
            // The multiplier scales the eitr drawn from food: Blueberries give 20, and 20 × 1.5 =
            // 30.
            AlfarConfig.DietMultiplier.Value = 1.5f;
            Eat();
            Assert.Equal(30f, player.GetMaxEitr());

            // A second, full start with a Human in place of the Alfar; the same food then gives no
            // eitr at all.
            StartAlfar(1, "Human");
            Eat();
            Assert.Equal(0f, player.GetMaxEitr());
        }

        [Fact]
        public void ALethalBlowSendsTheAlfarHomeOncePerCooldown()
        {
            StartAlfar();
            player.transform.position = new Vector3(500f, 40f, 500f);
            float cooldown = AlfarHeimkall.CooldownSeconds();
            // The cooldown in seconds is HeimkallMinutes × 60 at state 1.
            Assert.Equal(AlfarConfig.HeimkallMinutes.Value * 60f, cooldown);

            // The blow that would kill leaves the player at 1 health instead, and starts the
            // cooldown timer and the "heimkall" timer.
            player.Damage(Blow(1000f));
            Assert.False(player.IsDead());
            Assert.Equal(1f, player.GetHealth());
            Assert.False(AlfarHeimkall.IsReady(player));
            Assert.Equal(cooldown, AlfarHeimkall.Remaining(player), 0);
            Assert.True(AlfarStatusEffects.HasTimer("heimkall"));

            // For a few seconds no hit lands at all.
            player.Damage(Blow(1000f));
            Assert.Equal(1f, player.GetHealth());

            // Once that has passed, a lethal blow within the cooldown kills.
            EngineHost.Step(Mathf.CeilToInt(AlfarConfig.HeimkallInvulnerableSeconds.Value / EngineHost.FrameSeconds) + 1);
            player.Damage(Blow(1000f));
            Assert.True(player.IsDead());
        }

        // A Ljosstorm strikes a creature once a tick, though the creature has two colliders inside the storm.
        [Fact]
        public void TheStormStrikesACreatureWithTwoCollidersOnceATick()
        {
            StartAlfar(AlfarPowerConfig.LjosstormState);
            Eat();
            AlfarPowerConfig.StormCost.Value = 5f;
            AlfarPowerConfig.StormDps.Value = 4f;
            // The Greydwarf is placed at exactly the storm's range in front of the player.
            Vector3 ahead = player.transform.position + player.transform.forward * AlfarPowerConfig.StormRange.Value;
            Character greydwarf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), ahead, Quaternion.identity).GetComponent<Character>();
            // A second collider, a sphere on a "Head" child 1.8 m up, so the storm finds the
            // creature twice.
            var head = new GameObject("Head");
            head.transform.SetParent(greydwarf.transform, false);
            head.transform.localPosition = Vector3.up * 1.8f;
            head.AddComponent<SphereCollider>();
            // One frame lets the new collider take part in the physics before the health is read.
            EngineHost.Step();
            float health = greydwarf.GetHealth();

            EngineHost.PressKey(AlfarPowerConfig.LjosstormKey.Value.MainKey);
            EngineHost.Step();
            EngineHost.ReleaseKey(AlfarPowerConfig.LjosstormKey.Value.MainKey);
            EngineHost.Step(10);
            // With StormDps at 4, one tick costs 4 × 0.5 = 2 health. If the creature were struck
            // once for each collider, it would lose twice that.
            Assert.Equal(health - AlfarPowerConfig.StormDps.Value * 0.5f, greydwarf.GetHealth(), 3);
        }

        [Fact]
        public void HeimkallCooldownShortensAsTheBossesFall()
        {
            StartAlfar(5);
            AlfarHeimkall.StartTimer(player);
            // The timer has just started, so the time remaining is the full cooldown for state 5.
            Assert.Equal(AlfarConfig.HeimkallMinutes.Value * 60f, AlfarHeimkall.Remaining(player), 0);

            // A running timer follows the tier.
            BossProgressionManager.DebugState = 6;
            // Only the tier changes, yet the time remaining changes too, so Remaining works it out
            // from the current tier rather than from a length saved when the timer started.
            Assert.Equal(AlfarConfig.HeimkallMinutesAfterYagluth.Value * 60f, AlfarHeimkall.Remaining(player), 0);
            BossProgressionManager.DebugState = 8;
            Assert.Equal(AlfarConfig.HeimkallMinutesAfterFader.Value * 60f, AlfarHeimkall.Remaining(player), 0);

            // A stamp from another world's clock counts as spent.
            player.m_customData["Alfar_HeimkallAt"] = "1e12";
            Assert.True(AlfarHeimkall.IsReady(player));
        }

        // A Ljoskjarne built near the player, and the product rows its store window shows once used.
        private AlfarNexusBehaviour BuildNexus()
        {
            // The Nexus is placed 3 m along x from the origin, and one frame lets it start before
            // its behaviour is returned.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("AlfarNexus"), new Vector3(3f, 0f, 0f), Quaternion.identity);
            EngineHost.Step();
            return go.GetComponent<AlfarNexusBehaviour>();
        }

        // The rows shown after the frame, when the replaced ones are gone.
        private static List<GameObject> Rows()
        {
            // The frame comes first because replaced rows are gone only after the next frame.
            // Without it, old rows would be counted alongside new ones.
            EngineHost.Step();
            Transform list = StoreGui.instance.m_listRoot.parent.Find("AlfarProductList");
            var rows = new List<GameObject>();
            // A missing or hidden list reads as no rows, which is how a closed window is checked.
            if (list == null || !list.gameObject.activeSelf) return rows;
            foreach (Transform row in list)
            {
                if (row.gameObject.activeSelf) rows.Add(row.gameObject);
            }
            return rows;
        }

        private static string[] Offered() =>
            Rows().Select(r => r.transform.Find("name").GetComponent<TMPro.TMP_Text>().text).ToArray();

        private static string[] Names(params AlfarNexusBehaviour.Product[] products) =>
            products.Select(p => Localization.instance.Localize(AlfarNexusBehaviour.ProductName(p))).ToArray();

        private static void Buy(AlfarNexusBehaviour.Product product)
        {
            string name = Localization.instance.Localize(AlfarNexusBehaviour.ProductName(product));
            // Single fails the test if no shown row, or more than one, carries the product's name.
            // The row's button is clicked by invoking onClick directly.
            Rows().Single(r => r.transform.Find("name").GetComponent<TMPro.TMP_Text>().text == name)
                .GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }

        [Fact]
        public void TheNexusStoreOffersByUpgradeAndProgression()
        {
            // State 6 is below the Queen, so only the drone and the upgrade are offered.
            StartAlfar(6);
            AlfarNexusBehaviour nexus = BuildNexus();
            Assert.True(nexus.GetComponent<Switch>().Interact(player, false, false));
            Assert.True(StoreGui.IsVisible());
            Assert.Equal(Names(AlfarNexusBehaviour.Product.Drone, AlfarNexusBehaviour.Product.Upgrade), Offered());

            // The upgrade is refused without its crystals, then bought with them; collecting takes its place.
            Buy(AlfarNexusBehaviour.Product.Upgrade);
            // Without crystals the purchase is refused, and the same two rows stay.
            Assert.Equal(Names(AlfarNexusBehaviour.Product.Drone, AlfarNexusBehaviour.Product.Upgrade), Offered());
            player.GetInventory().AddItem("Crystal", AlfarNexusConfig.UpgradeCrystals.Value, 1, 0, 0L, "");
            Buy(AlfarNexusBehaviour.Product.Upgrade);
            // Buying the upgrade takes exactly UpgradeCrystals crystals, which is all the test
            // added.
            Assert.Equal(0, player.GetInventory().CountItems("$item_crystal"));
            Assert.Equal(Names(AlfarNexusBehaviour.Product.Drone, AlfarNexusBehaviour.Product.Collect), Offered());

            // Past the Queen the constructs join.
            BossProgressionManager.DebugState = BossProgressionManager.ProgressionState.Queen;
            // Using the Nexus again rebuilds the rows for the new state.
            nexus.GetComponent<Switch>().Interact(player, false, false);
            Assert.Equal(Names(AlfarNexusBehaviour.Product.Drone, AlfarNexusBehaviour.Product.Neistvordr,
                               AlfarNexusBehaviour.Product.Eldingvordr, AlfarNexusBehaviour.Product.Steinvordr,
                               AlfarNexusBehaviour.Product.Collect), Offered());

            // Closing the window takes the rows away.
            StoreGui.instance.Hide();
            Assert.Empty(Rows());
        }

        [Fact]
        public void OnlyAnAlfarOpensTheNexus()
        {
            StartAlfar(1, "Human");
            AlfarNexusBehaviour nexus = BuildNexus();
            nexus.GetComponent<Switch>().Interact(player, false, false);
            Assert.False(StoreGui.IsVisible());
            Assert.Contains("$rov_msg_alfar_only_alfar", output.ToString());
        }

        [Fact]
        public void DronesAreBoughtWithBronzeUpToTheCap()
        {
            StartAlfar();
            AlfarNexusConfig.DroneCap.Value = 2;
            AlfarNexusBehaviour nexus = BuildNexus();
            nexus.GetComponent<Switch>().Interact(player, false, false);
            // Bronze is added for three drones: three purchases with a cap of 2 leave one
            // DroneBronze's worth, since 3B − 2B = B.
            player.GetInventory().AddItem("Bronze", 3 * AlfarNexusConfig.DroneBronze.Value, 1, 0, 0L, "");

            Buy(AlfarNexusBehaviour.Product.Drone);
            Buy(AlfarNexusBehaviour.Product.Drone);
            Buy(AlfarNexusBehaviour.Product.Drone);
            Assert.Equal(2, Count("AlfarDrone"));
            Assert.Equal(AlfarNexusConfig.DroneBronze.Value, player.GetInventory().CountItems("$item_bronze"));
        }

        // Each row's button is its own: one click on the drone row buys one drone and leaves the upgrade unbought.
        [Fact]
        public void OneClickOnANexusRowBuysOneThing()
        {
            StartAlfar();
            AlfarNexusConfig.DroneCap.Value = 5;
            player.GetInventory().AddItem("Bronze", 3 * AlfarNexusConfig.DroneBronze.Value, 1, 0, 0L, "");
            player.GetInventory().AddItem("Crystal", AlfarNexusConfig.UpgradeCrystals.Value, 1, 0, 0L, "");
            BuildNexus().GetComponent<Switch>().Interact(player, false, false);

            Buy(AlfarNexusBehaviour.Product.Drone);
            // One drone costs one DroneBronze (3B − B = 2B), and the crystals for the upgrade are
            // left untouched.
            Assert.Equal(2 * AlfarNexusConfig.DroneBronze.Value, player.GetInventory().CountItems("$item_bronze"));
            Assert.Equal(AlfarNexusConfig.UpgradeCrystals.Value, player.GetInventory().CountItems("$item_crystal"));
        }

        // The entry chest places without an exception (its glow needs the primitive's material) and lights with work.
        [Fact]
        public void TheEntryChestPlacesAndGlowsWhileItHoldsWork()
        {
            StartAlfar();
            BuildNexus();
            Piece piece = ZNetScene.instance.GetPrefab(AlfarChests.EntryName).GetComponent<Piece>();
            // Placed 4 m along x, near the Nexus at 3 m, and without an exception counted by the
            // engine host.
            Assert.True(player.PlacePiece(piece, new Vector3(4f, 0f, 0f), Quaternion.identity, false, false));
            Assert.Equal(0, EngineHost.ExceptionCount);

            AlfarChestGlow glow = UnityEngine.Object.FindObjectOfType<AlfarChestGlow>();
            glow.GetComponent<Container>().GetInventory().AddItem("Stone", 1, 1, 0, 0L, "");
            // 60 frames give the glow time to see the stone in the chest and switch to its lit
            // material.
            EngineHost.Step(60);
            Assert.EndsWith("_lit", glow.Glows[0].sharedMaterial.name);
        }

        [Fact]
        public void AnUpgradedNexusGathersCrystalsOverTimeUpToItsCap()
        {
            StartAlfar();
            AlfarNexusConfig.CrystalCap.Value = 3;
            // A small time factor shortens the interval that CrystalInterval returns, so a few
            // intervals fit in a short run of frames.
            AlfarNexusConfig.CrystalTimeFactor.Value = 0.01f;
            AlfarNexusBehaviour nexus = BuildNexus();
            nexus.GetComponent<Switch>().Interact(player, false, false);
            player.GetInventory().AddItem("Crystal", AlfarNexusConfig.UpgradeCrystals.Value, 1, 0, 0L, "");
            Buy(AlfarNexusBehaviour.Product.Upgrade);

            // Two intervals and a bit give two crystals; much longer stops at the cap.
            float interval = AlfarNexusBehaviour.CrystalInterval();
            // After 2.2 intervals, two crystals are gathered; the next 3 intervals would bring it
            // to 5, but the count stops at the cap of 3.
            EngineHost.Step(Mathf.CeilToInt(2.2f * interval / EngineHost.FrameSeconds));
            Assert.Equal(2, nexus.Crystals);
            EngineHost.Step(Mathf.CeilToInt(3f * interval / EngineHost.FrameSeconds));
            Assert.Equal(3, nexus.Crystals);

            // Collecting moves the three stored crystals into the inventory, which the upgrade
            // purchase had left empty of crystals, and sets the Nexus's count to 0.
            Buy(AlfarNexusBehaviour.Product.Collect);
            Assert.Equal(3, player.GetInventory().CountItems("$item_crystal"));
            Assert.Equal(0, nexus.Crystals);
        }
    }
}

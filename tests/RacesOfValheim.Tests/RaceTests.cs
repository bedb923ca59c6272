/*
 * Exercises the race core through the game's own entry points, such as BaseAI.IsEnemy,
 * Player.HaveRequirements, Interact, StartEmote, ConsumeItem and OnSpawned, and the Hud and
 * TextsDialog setup, expecting the plugin's patches to change their results. Each test builds a
 * networked local player through LocalPlayer, which binds every config into a temporary file once
 * per test instance. Tests then add hand-made monsters, item prefabs and pieces as needed. The
 * race is switched mid-test by writing the saved custom data, the ZDO key or both. Static state
 * such as BossProgressionManager.DebugState is set by tests and put back in Dispose or a finally
 * block, so each test starts from the same values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RacesOfValheim;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Valheim.UI;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The race core: kin truce and grudges, claws, reserved stations, ships, eye height, thralls.
    public class RaceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named temp
        /// folder for its config file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-race-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs after each test. It resets the static DebugState that several tests set, since
        /// statics outlive the test instance, and removes the temporary folder along with the
        /// config file written into it.
        /// </summary>
        public void Dispose()
        {
            BossProgressionManager.DebugState = -1;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Cached per test instance, so every call after the first returns the same file and keeps
        /// any values a test has already set on its entries.
        /// </summary>
        private ConfigFile config;

        // Every config the Player.Update patches read (the Alfar ones are not bound by Awake yet).
        private ConfigFile Config()
        {
            if (config != null) return config;
            // The second argument tells BepInEx to save the file when it is created.
            config = new ConfigFile(Path.Combine(dir, "rov.cfg"), true);
            BindAll(config);
            return config;
        }

        /// <summary>
        /// Binds every race and feature config into one file. It is static, so it needs no test
        /// instance.
        /// </summary>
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

        /// <summary>
        /// Starts the test world and writes the race to both places the tests change it in: the
        /// saved custom data under "Race" and the ZDO under "RacesOfValheim_Race". A null race
        /// leaves both unset, for tests that want a player without a race.
        /// </summary>
        internal static Player NetPlayer(string race)
        {
            Player player = TestWorld.Start();
            if (race != null)
            {
                player.m_customData["Race"] = race;
                player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", race);
            }
            return player;
        }

        /// <summary>
        /// Builds a Humanoid with MonsterAI in the ForestMonsters faction and 1000 health. The
        /// 1-point strikes used here never kill it, so a drop in health stays measurable. The
        /// GameObject name is the part the kin and grudge tests vary, such as Boar, Cultist or Ulv.
        /// </summary>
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

        /// <summary>
        /// Builds a one-handed Unarmed item whose shared name is "$item_" plus the lower-cased
        /// prefab name, so Wood gives $item_wood. The caller can change its shared data, and the
        /// prefab is then added to ObjectDB.m_items.
        /// </summary>
        internal static GameObject ItemPrefab(string name, Action<ItemDrop.ItemData.SharedData> setup)
        {
            var go = new GameObject(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            drop.m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;
            setup(drop.m_itemData.m_shared);
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        /// <summary>
        /// Deals a 1-point blunt hit with the player set as attacker, so the grudge tests can tell
        /// who struck.
        /// </summary>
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

            // At state 1 the boar is still hostile to the Aswid.
            BossProgressionManager.DebugState = 1;
            Assert.True(BaseAI.IsEnemy(boar, aswid));
            BossProgressionManager.DebugState = 2; // boars join Aswid's kin from state 2
            Assert.False(BaseAI.IsEnemy(boar, aswid));
            // The truce holds both ways: the Aswid is not counted as the boar's enemy either.
            Assert.False(BaseAI.IsEnemy(aswid, boar));

            Character seeker = Monster("SeekerBrute", Vector3.zero);
            Character bonemass = Monster("Bonemass_tick", Vector3.zero);
            // Switching to Sverm changes the kin list. Seekers become kin, and the boar is hostile
            // again.
            aswid.m_customData["Race"] = "Sverm";
            aswid.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Sverm");
            Assert.False(BaseAI.IsEnemy(seeker, aswid));
            Assert.True(BaseAI.IsEnemy(bonemass, aswid)); // bonemass is never kin
            Assert.True(BaseAI.IsEnemy(boar, aswid));

            // Both race sources are changed, so neither still says Sverm; the seeker then turns
            // hostile again.
            aswid.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            aswid.m_customData.Remove("Race");
            Assert.True(BaseAI.IsEnemy(seeker, aswid));
        }

        [Fact]
        public void StruckKinHoldAGrudgeUntilItRunsOut()
        {
            Player fenrir = LocalPlayer("Fenrir");
            // Two seconds keeps the test short. The steps below straddle it: the grudge still
            // holds after 90 frames and has lapsed after 110.
            FactionsConfig.GrudgeDuration.Value = 2f;
            Character cultist = Monster("Cultist", Vector3.zero);
            // Before any strike, the Cultist counts as Fenrir kin at the default boss state.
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
            // Turning the truce back on shows that the strike made while it was off left no
            // grudge.
            FactionsConfig.HostilityEnabled.Value = true;
            Assert.False(BaseAI.IsEnemy(cultist, fenrir));
        }

        [Fact]
        public void AGrudgeSpreadsToKinNearbyOnly()
        {
            Player fenrir = LocalPlayer("Fenrir");
            // Positions are measured from the struck Cultist at the origin. The Ulv at 5 units is
            // reached by the spread and the one at 50 is not. The Greydwarf at 3 is close but is
            // not Fenrir kin.
            Character struck = Monster("Cultist", Vector3.zero);
            Character near = Monster("Ulv", new Vector3(5f, 0f, 0f));
            Character far = Monster("Ulv", new Vector3(50f, 0f, 0f));
            Character stranger = Monster("Greydwarf", new Vector3(3f, 0f, 0f));

            Strike(fenrir, struck);

            // RaceGrudge.Holds checks a grudge against one particular player, and IsEnemy follows
            // it for the nearby kin.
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
            // Each of these six names must report that it manages its own scale.
            foreach (string race in new[] { "Trol", "Furling", "Dvergar", "Trenta", "Alfar", "Sverm" })
            {
                Assert.True(RaceScale.ManagesOwnScale(race));
            }
            // Matching is exact and case-sensitive: "trol" and "Trol " with a trailing space are
            // rejected, as are null and the empty string.
            foreach (string race in new[] { null, "", "Human", "Skadi", "Fenrir", "trol", "Trol " })
            {
                Assert.False(RaceScale.ManagesOwnScale(race));
            }
        }

        [Fact]
        public void ReservedStationsCanOnlyBeBuiltByTheirRaces()
        {
            // The pieces are bare GameObjects that differ only by name. A Skeleton may build the
            // ServantTable but not the TrolWarTotem, and the workbench is open to all.
            Player player = LocalPlayer("Skeleton");
            Piece table = new GameObject("ServantTable").AddComponent<Piece>();
            Piece totem = new GameObject("TrolWarTotem").AddComponent<Piece>();
            Piece bench = new GameObject("piece_workbench").AddComponent<Piece>();

            Assert.True(player.HaveRequirements(table, Player.RequirementMode.CanBuild));
            Assert.False(player.HaveRequirements(totem, Player.RequirementMode.CanBuild));
            // Only CanBuild is blocked; IsKnown still passes for a reserved piece.
            Assert.True(player.HaveRequirements(totem, Player.RequirementMode.IsKnown));
            Assert.True(player.HaveRequirements(bench, Player.RequirementMode.CanBuild));

            // Only the ZDO is changed here. Skadi may also build the table, while a Trol is
            // refused the table and allowed the totem.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Skadi");
            Assert.True(player.HaveRequirements(table, Player.RequirementMode.CanBuild));
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Trol");
            Assert.False(player.HaveRequirements(table, Player.RequirementMode.CanBuild));
            Assert.True(player.HaveRequirements(totem, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void FiguresMountedOnAShipTakeNoDamage()
        {
            // The player has no race, so no kin rules are involved.
            Player player = LocalPlayer(null);
            Character archer = Monster("Skeleton", Vector3.zero);
            Character walker = Monster("Skeleton", Vector3.zero);
            // Only the archer carries ShipMount. The walker is the control that shows the same
            // strike does land otherwise.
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
            // Rest values: the eye sits 1.6 up and 0.1 forward, and the reach is 2.
            eye.localPosition = new Vector3(0f, 1.6f, 0.1f);
            var visual = new GameObject("Visual");
            visual.transform.SetParent(player.transform, false);
            player.m_eye = eye;
            player.m_visual = visual;
            player.m_maxInteractDistance = 2f;

            // With the visual 1.5 times taller, each rest value scales: 1.6 × 1.5 = 2.4 up, 0.1 ×
            // 1.5 = 0.15 forward, and reach 2 × 1.5 = 3. Two frames give the update patches time
            // to apply it.
            visual.transform.localScale = new Vector3(1f, 1.5f, 1f);
            EngineHost.Step(2);
            Assert.Equal(2.4f, eye.localPosition.y, 3);
            Assert.Equal(0.15f, eye.localPosition.z, 3);
            Assert.Equal(3f, player.m_maxInteractDistance, 3);

            // Smaller bodies lower the eye, but the reach never drops below the rest value.
            visual.transform.localScale = new Vector3(1f, 0.5f, 1f);
            // At half height the eye becomes 1.6 × 0.5 = 0.8, computed from the rest 1.6 and not
            // from the 2.4 set before. The reach of 2 × 0.5 = 1 is held at the rest value 2.
            EngineHost.Step();
            Assert.Equal(0.8f, eye.localPosition.y, 3);
            Assert.Equal(2f, player.m_maxInteractDistance, 3);

            // An eye inside the scaled visual already follows it and is left alone.
            eye.SetParent(visual.transform, false);
            // The asserted 1 shows this eye's height is not multiplied by the visual's 0.5.
            eye.localPosition = new Vector3(0f, 1f, 0f);
            EngineHost.Step();
            Assert.Equal(1f, eye.localPosition.y, 3);
        }

        /// <summary>
        /// Makes an Undead thrall with a Draugr name, sets the race allowed to command it, and
        /// binds it at its starting position.
        /// </summary>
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
            // A child object under the thrall: interacting with it must still reach the thrall
            // component on the parent.
            var child = new GameObject("collider");
            child.transform.SetParent(thrall.transform, false);

            player.Interact(child, false, false);
            Assert.True(thrall.IsFollowing(player));
            Assert.False(thrall.IsWaiting);

            // The thrall is moved before the second interaction, so the recorded wait point must
            // be where it now stands, (8, 0, 3), and not its bound spot.
            thrall.transform.position = new Vector3(8f, 0f, 3f);
            player.Interact(thrall.gameObject, false, false);
            Assert.False(thrall.IsFollowing(player));
            Assert.Equal(new Vector3(8f, 0f, 3f), thrall.WaitPoint.Value);

            // The third interaction ends the wait without following, which completes the follow,
            // wait, home cycle.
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
            // Thralls sit at 10 and 40 along x. Only the first is in range of the emote orders.
            // The Skeleton-commanded one is nearest but belongs to another race.
            RaisedThrall near = Thrall("Draugh", new Vector3(10f, 0f, 0f));
            RaisedThrall far = Thrall("Draugh", new Vector3(40f, 0f, 0f));
            RaisedThrall foreign = Thrall("Skeleton", new Vector3(5f, 0f, 0f));

            player.StartEmote("ComeHere");
            Assert.True(near.IsFollowing(player));
            Assert.False(far.IsFollowing(player));
            Assert.False(foreign.IsFollowing(player));

            // thumbsup turns following into waiting.
            player.StartEmote("thumbsup");
            Assert.False(near.IsFollowing(player));
            Assert.True(near.IsWaiting);

            // wave releases the wait.
            player.StartEmote("wave");
            Assert.False(near.IsWaiting);

            // dance gives no order, so the thrall stays as wave left it.
            player.StartEmote("dance");
            Assert.False(near.IsFollowing(player));
            Assert.False(near.IsWaiting);
        }
    
        /// <summary>
        /// Adds a consumable worth 20 health and 10 stamina that lasts 100 seconds. The last item
        /// in GetAllItems is taken as the one just added.
        /// </summary>
        private static ItemDrop.ItemData Food(Player player, string name)
        {
            GameObject prefab = ItemPrefab(name, s =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                s.m_food = 20f;
                s.m_foodStamina = 10f;
                s.m_foodBurnTime = 100f;
            });
            player.GetInventory().AddItem(prefab, 1);
            return player.GetInventory().GetAllItems().Last();
        }

        [Fact]
        public void ATrolEatsAFourthFoodAndFromState6AFifth()
        {
            Player trol = LocalPlayer("Trol");
            // State 1 is below 6, so only the fourth slot is open.
            BossProgressionManager.DebugState = 1;
            foreach (string name in new[] { "Food1", "Food2", "Food3" })
            {
                Assert.True(trol.ConsumeItem(trol.GetInventory(), Food(trol, name)));
            }
            // With the three normal slots full, the fourth food goes to the Trol's extra slot. It
            // is recorded under TrolFood_Prefab, while GetFoods still counts three.
            Assert.True(trol.ConsumeItem(trol.GetInventory(), Food(trol, "Food4")));
            Assert.Equal(3, trol.GetFoods().Count);
            Assert.Equal("Food4", trol.m_customData["TrolFood_Prefab"]);
            trol.UpdateFood(0f, true);
            // The expected maximum is 25 plus four foods of 20: 25 + 80 = 105.
            Assert.Equal(25f + 4 * 20f, trol.GetMaxHealth());

            // The fifth slot waits for state 6; the fourth is not eaten again before half its time.
            ItemDrop.ItemData fifth = Food(trol, "Food5");
            // Food5 is refused at state 1 because the fifth slot is still closed, and a second
            // Food4 is refused too.
            Assert.False(trol.ConsumeItem(trol.GetInventory(), fifth));
            Assert.False(trol.ConsumeItem(trol.GetInventory(), Food(trol, "Food4")));
            // At state 6 the same Food5 item is accepted into the fifth slot, giving 25 + 5 × 20 =
            // 125 health.
            BossProgressionManager.DebugState = 6;
            Assert.True(trol.ConsumeItem(trol.GetInventory(), fifth));
            Assert.Equal("Food5", trol.m_customData["TrolFood5_Prefab"]);
            trol.UpdateFood(0f, true);
            Assert.Equal(25f + 5 * 20f, trol.GetMaxHealth());

            // The extra slots wear down like the others, are saved with their time and run out.
            trol.UpdateFood(60f, false);
            Assert.Equal(10.4f, TrolFoodManager.ExtraFoods[trol].m_health, 3);
            trol.Save();
            // Save writes the slot's elapsed time, 60, as a string.
            Assert.Equal("60", trol.m_customData["TrolFood_Time"]);
            // Fifty more seconds bring the slot to 110, past its 100-second burn time. The slot
            // leaves ExtraFoods and its saved keys are cleared.
            trol.UpdateFood(50f, false);
            Assert.False(TrolFoodManager.ExtraFoods.ContainsKey(trol));
            Assert.False(trol.m_customData.ContainsKey("TrolFood_Prefab"));

            // A saved slot comes back at spawn, worn by its time.
            trol.m_customData["TrolFood_Prefab"] = "Food1";
            // A saved elapsed time of 50 comes back worn to 12 health, which is more than the 10.4
            // left at 60.
            trol.m_customData["TrolFood_Time"] = "50";
            trol.OnSpawned();
            Assert.Equal(12f, TrolFoodManager.ExtraFoods[trol].m_health, 3);

            // Anyone else loses a Trol's saved slots at spawn.
            trol.m_customData["Race"] = "Human";
            trol.OnSpawned();
            Assert.False(trol.m_customData.ContainsKey("TrolFood_Prefab"));
        }

        [Fact]
        public void SpawningPurgesClawsOfAnotherRace()
        {
            Player player = LocalPlayer("Fenrir");
            // The claws prefab takes FenrirClaws' display name, which lets Find locate it in the
            // inventory. The sword is an unrelated item that must stay.
            GameObject fenrirClaws = ItemPrefab("FenrirCursedClaws", s => s.m_name = FenrirClaws.Instance.DisplayName);
            GameObject sword = ItemPrefab("SwordIron", s => { });
            player.GetInventory().AddItem(fenrirClaws, 1);
            player.GetInventory().AddItem(sword, 1);

            // A Fenrir who spawns keeps its own claws.
            player.OnSpawned();
            Assert.NotNull(FenrirClaws.Instance.Find(player.GetInventory()));

            player.m_customData["Race"] = "Skadi";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Skadi");
            // The claws are equipped before the spawn, so the purge must also empty the right
            // hand, leaving only the sword.
            player.EquipItem(FenrirClaws.Instance.Find(player.GetInventory()));
            player.OnSpawned();
            Assert.Null(FenrirClaws.Instance.Find(player.GetInventory()));
            Assert.Null(player.RightItem);
            Assert.Single(player.GetInventory().GetAllItems());
        }

        /// <summary>
        /// m_elements is private, so Harmony's Traverse reads it.
        /// </summary>
        private static List<RadialMenuElement> Shown(RadialBase radial)
        {
            return Traverse.Create(radial).Field<List<RadialMenuElement>>("m_elements").Value;
        }

        // The labels without their key chord or on/off state.
        private static IEnumerable<string> Labels(RadialBase radial)
        {
            // Entries such as "Drake Form (G)", or labels followed by a colon, are cut at the
            // first " (" or ":" so that only the plain label is compared.
            return Shown(radial).Select(e => e.Name.Split(new[] { " (", ":" }, StringSplitOptions.None)[0]);
        }

        [Fact]
        public void TheRadialGroupHoldsTheRacesKeyAbilities()
        {
            Player player = LocalPlayer("Skadi");
            // The static RadialData.SO and its group and emote elements are filled in before
            // InitRadialConfig is called.
            RadialData.SO = ScriptableObject.CreateInstance<RadialData>();
            RadialData.SO.GroupElement = new GameObject("group").AddComponent<GroupElement>();
            RadialData.SO.EmoteElement = new GameObject("emote").AddComponent<EmoteElement>();
            RadialBase radial = new GameObject("radial").AddComponent<RadialBase>();
            ValheimRadialConfig main = ScriptableObject.CreateInstance<ValheimRadialConfig>();

            main.InitRadialConfig(radial);
            // The top level holds one group named after the race. Interacting with it shows its
            // entries with their key chords.
            RadialMenuElement group = Assert.Single(Shown(radial));
            Assert.Equal("Skadi", group.Name);
            group.Interact();
            Assert.Equal(new[] { "Drake Form (G)", "Moder Form (H)", "Fader Form (J)" }, Shown(radial).Select(e => e.Name));

            // Choosing one presses its key once.
            Assert.True(Shown(radial)[1].Interact());
            Assert.True(Shown(radial)[1].CloseOnInteract());
            Assert.True(RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.ModerFormKey.Value));
            Assert.False(RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.ModerFormKey.Value));

            // A race with claws also gets Grow Claws; gated entries wait for their state.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Fenrir");
            main.InitRadialConfig(radial);
            Shown(radial)[0].Interact();
            Assert.Equal(new[] { "Wolf Form", "Fenrir Form", "Cultist Form", "Howl", "Grow Claws" }, Labels(radial));
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Alfar");
            // At state 4 the Alfar group lists five entries.
            BossProgressionManager.DebugState = 4;
            main.InitRadialConfig(radial);
            Shown(radial)[0].Interact();
            Assert.Equal(new[] { "Skrid", "Mining Drones", "Kall", "Eitr Shield", "Utsog" }, Labels(radial));

            // A human has no race abilities, so no group.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            player.m_customData["Race"] = "Human";
            main.InitRadialConfig(radial);
            Assert.Empty(Shown(radial));
        }
    
        // A prefab as the game holds it: outside the world, under an inactive holder.
        private static GameObject Prefab(string name)
        {
            // The holder is inactive, so components added to the prefab do not wake. The prefab is
            // also listed in ZNetScene.m_prefabs.
            var holder = new GameObject("prefabs");
            holder.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        [Fact]
        public void SkadiAndTrolMayBuildInATrollCaveWhileInside()
        {
            Player player = LocalPlayer("Skadi");
            // The cave-building component lives on its own GameObject.
            new GameObject("plugin").AddComponent<RaceCaveBuilding>();
            // A troll cave Location, named like a spawned clone, placed at x = 100.
            Location cave = new GameObject("TrollCave02(Clone)").AddComponent<Location>();
            cave.transform.position = new Vector3(100f, 0f, 0f);
            Piece wall = Prefab("wood_wall").AddComponent<Piece>();
            Piece door = Prefab("wood_door").AddComponent<Piece>();
            // The door starts allowed in dungeons and the wall does not, so the test can check
            // that each gets back its own value.
            door.m_allowedInDungeons = true;
            PieceTable table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            table.m_pieces.Add(wall.gameObject);
            table.m_pieces.Add(door.gameObject);
            // The pieces reach the player through a Hammer item whose build table holds them.
            player.GetInventory().AddItem(ItemPrefab("Hammer", s => s.m_buildPieces = table), 1);

            // With the player far from the cave, the wall stays barred; the 20 frames let the
            // component update.
            EngineHost.Step(20);
            Assert.False(wall.m_allowedInDungeons);

            // At 10 units from the cave the wall is allowed and the cave's m_noBuild is off.
            player.transform.position = new Vector3(110f, 0f, 0f);
            EngineHost.Step(20);
            Assert.True(wall.m_allowedInDungeons);
            Assert.False(cave.m_noBuild);

            // Just past the cave's radius still counts; farther out puts the pieces back as they were.
            player.transform.position = new Vector3(130f, 0f, 0f);
            EngineHost.Step(20);
            Assert.True(wall.m_allowedInDungeons);
            player.transform.position = new Vector3(140f, 0f, 0f);
            EngineHost.Step(20);
            // Leaving puts each piece back to its earlier value: false for the wall and true for
            // the door, not one shared value.
            Assert.False(wall.m_allowedInDungeons);
            Assert.True(door.m_allowedInDungeons);

            // A Trol may too; anyone else may not.
            player.m_customData["Race"] = "Trol";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Trol");
            // The player moves back to the cave at x = 100 for the Trol check.
            player.transform.position = new Vector3(100f, 0f, 0f);
            EngineHost.Step(20);
            Assert.True(wall.m_allowedInDungeons);
            player.m_customData["Race"] = "Human";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            // At the same spot as a Human, the wall is barred again.
            EngineHost.Step(20);
            Assert.False(wall.m_allowedInDungeons);
        }

        [Fact]
        public void TheServantTableRaisesOneServantAndThenWaitsOutItsCooldown()
        {
            Player player = LocalPlayer("Skeleton");
            // A 30-second resummon: 100 frames after the loss fall short of it, and 1550 frames in
            // all reach it.
            ButlerConfig.ResummonSeconds.Value = 30f;
            GameObject servant = Prefab("BoneServant");
            servant.AddComponent<ZNetView>();
            servant.AddComponent<Humanoid>();
            servant.AddComponent<MonsterAI>();
            servant.AddComponent<BoneServantAI>();
            // Woken with its switch already set, as the registered piece is.
            var tableObject = new GameObject("ServantTable");
            // The object is inactive while its components are added, so ServantTableBehaviour
            // wakes only after m_switch is set.
            tableObject.SetActive(false);
            tableObject.transform.position = new Vector3(5f, 0f, 5f);
            tableObject.AddComponent<ZNetView>();
            Switch use = tableObject.AddComponent<Switch>();
            tableObject.AddComponent<ServantTableBehaviour>().m_switch = use;
            tableObject.SetActive(true);

            // Counts the BoneServantAI instances bound to this table's position, so servants from
            // elsewhere are ignored.
            Func<BoneServantAI[]> raised = () => UnityEngine.Object.FindObjectsByType<BoneServantAI>(FindObjectsSortMode.None)
                .Where(ai => ai.IsBoundTo(tableObject.transform.position)).ToArray();

            // The first use raises exactly one servant, and a second use is refused while that
            // servant lives.
            Assert.True(use.Interact(player, false, false));
            BoneServantAI first = Assert.Single(raised());
            Assert.False(use.Interact(player, false, false));
            Assert.Single(raised());
            player.GetInventory().AddItem(ItemPrefab("Wood", w => { }), 1);
            // UseItem with Wood still reports true but raises no second servant.
            Assert.True(use.UseItem(player, player.GetInventory().GetAllItems().Last()));
            Assert.Single(raised());

            // Gone, it can only be raised again once the bones are ready.
            UnityEngine.Object.DestroyImmediate(first.gameObject);
            EngineHost.Step(100);
            Assert.False(use.Interact(player, false, false));
            Assert.Empty(raised());
            EngineHost.Step(1450);
            Assert.True(use.Interact(player, false, false));
            Assert.Single(raised());
        }

        [Fact]
        public void TheStarterWardIsPlacedOncePerWorldAndTakesBossDrops()
        {
            Player player = LocalPlayer("Fenrir");
            // The ward prefab is registered under RaceMenuWard.PrefabName so the spawn can place
            // it.
            GameObject ward = Prefab(RaceMenuWard.PrefabName);
            ward.AddComponent<ZNetView>();
            ward.AddComponent<RaceMenuWardBehavior>();

            // The first spawn places one ward more than 10 units from the original spawn point,
            // and a second spawn places no other.
            player.OnSpawned();
            RaceMenuWardBehavior placed = Assert.Single(UnityEngine.Object.FindObjectsByType<RaceMenuWardBehavior>(FindObjectsSortMode.None));
            Assert.True(Vector3.Distance(placed.transform.position, PlayerProfile.m_originalSpawnPoint) > 10f);
            player.OnSpawned();
            Assert.Single(UnityEngine.Object.FindObjectsByType<RaceMenuWardBehavior>(FindObjectsSortMode.None));

            // A boss drop raises the personal progression, once; other items do nothing.
            GameObject antler = ItemPrefab("HardAntler", s => s.m_itemType = ItemDrop.ItemData.ItemType.Trophy);
            GameObject wishbone = ItemPrefab("Wishbone", s => s.m_itemType = ItemDrop.ItemData.ItemType.Trophy);
            // Personal progression starts at state 1. The statics are cleared in finally so a
            // failed assert does not leave them set.
            BossProgressionManager.UsePersonalProgression = true;
            BossProgressionManager.PersonalState = 1;
            try
            {
                player.GetInventory().AddItem(wishbone, 1);
                player.GetInventory().AddItem(antler, 1);
                ItemDrop.ItemData[] held = player.GetInventory().GetAllItems().ToArray();
                // held[0] is the Wishbone, and using it lifts the personal state from 1 to 4.
                Assert.True(placed.UseItem(player, held[0]));
                Assert.Equal(4, BossProgressionManager.PersonalState);
                // Using the HardAntler still returns true but leaves the state at 4, and one of
                // the two items remains.
                Assert.True(placed.UseItem(player, held[1]));
                Assert.Equal(4, BossProgressionManager.PersonalState);
                Assert.Single(player.GetInventory().GetAllItems());
            }
            finally
            {
                BossProgressionManager.ClearPersonalState();
                BossProgressionManager.UsePersonalProgression = false;
            }
        }

        [Fact]
        public void AFormCooldownSaysWhenTheFormIsReadyUnlessToldNotTo()
        {
            Player player = LocalPlayer("Fenrir");
            // Runs once with the ready message on and once with it off.
            foreach (bool say in new[] { true, false })
            {
                FenrirConfig.ReadyMessage.Value = say;
                // A 1-second cooldown with its own name, so its hash can be checked once it ends.
                SE_FormCooldown cooldown = ScriptableObject.CreateInstance<SE_FormCooldown>();
                cooldown.name = "SE_TestCooldown";
                cooldown.m_ttl = 1f;
                player.GetSEMan().AddStatusEffect(cooldown);
                // Console output is captured to see the HUD messages. The writer is restored in
                // finally even if a step throws.
                var output = new StringWriter();
                TextWriter before = System.Console.Out;
                System.Console.SetOut(output);
                try
                {
                    EngineHost.Step(60);
                }
                finally
                {
                    System.Console.SetOut(before);
                }
                Assert.False(player.GetSEMan().HaveStatusEffect("SE_TestCooldown".GetStableHashCode()));
                string shown = output.ToString();
                // A message tagged [Center] or [hud] must appear exactly when ReadyMessage is on.
                Assert.Equal(say, shown.Contains("[Center]") || shown.Contains("[hud]"));
            }
        }

        [Fact]
        public void TheCompendiumPageFollowsTheRaceAndItsProgression()
        {
            Player player = LocalPlayer("Skadi");
            TextsDialog dialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();
            // m_knownTexts is private, so Traverse reads it, and known is then checked after each
            // Setup.
            var known = Traverse.Create(player).Field<Dictionary<string, string>>("m_knownTexts").Value;
            // Counts the non-empty lines in a page's text.
            Func<string, int> lines = key => known[key].Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;

            BossProgressionManager.DebugState = 1;
            dialog.Setup(player);
            int early = lines("$rov_compendium_skadi_title");
            // At state 8 the Skadi page must be more than 15 lines longer than at state 1.
            BossProgressionManager.DebugState = 8;
            dialog.Setup(player);
            Assert.True(lines("$rov_compendium_skadi_title") > early + 15);

            // A new race replaces the old page rather than adding to it.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Trol");
            dialog.Setup(player);
            Assert.False(known.ContainsKey("$rov_compendium_skadi_title"));
            Assert.True(known.ContainsKey("$rov_compendium_trol_title"));
            // Human has no page, so no compendium key may remain.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            dialog.Setup(player);
            Assert.DoesNotContain(known.Keys, k => k.StartsWith("$rov_compendium_"));
        }

        /// <summary>
        /// Builds a requirement row whose children are named res_icon, res_name and res_amount. A
        /// row with an empty name starts inactive, like an unused slot.
        /// </summary>
        private static GameObject RequirementRow(Transform parent, string name, string amount)
        {
            var row = new GameObject("req");
            row.transform.SetParent(parent, false);
            new GameObject("res_icon").AddComponent<Image>().transform.SetParent(row.transform, false);
            TMP_Text text = new GameObject("res_name").AddComponent<TMP_Text>();
            text.transform.SetParent(row.transform, false);
            text.text = name;
            TMP_Text count = new GameObject("res_amount").AddComponent<TMP_Text>();
            count.transform.SetParent(row.transform, false);
            count.text = amount;
            row.SetActive(name != "");
            return row;
        }

        [Fact]
        public void TheBuildMenuNamesTheRacesAReservedStationIsFor()
        {
            Player player = LocalPlayer("Trenta");
            Hud hud = new GameObject("hud").AddComponent<Hud>();
            // Two used rows and two empty ones leave room to shift the requirements down.
            hud.m_requirementItems = new[]
            {
                RequirementRow(hud.transform, "$item_wood", "4"),
                RequirementRow(hud.transform, "$item_stone", "2"),
                RequirementRow(hud.transform, "", ""),
                RequirementRow(hud.transform, "", "")
            };
            Piece grove = new GameObject("TrentaHeartwoodGrove").AddComponent<Piece>();
            // Two requirement entries, matching the two used rows.
            grove.m_resources = new Piece.Requirement[2];
            Func<int, string> name = i => hud.m_requirementItems[i].transform.Find("res_name").GetComponent<TMP_Text>().text;

            // For a reserved piece, row 0 names the race, wood and stone move to rows 1 and 2, and
            // row 2 becomes active. The icon is white for the race that may build the piece.
            hud.SetupPieceInfo(grove);
            Assert.Equal(RaceStationLock.NameOf("Trenta"), name(0));
            Assert.Equal("$item_wood", name(1));
            Assert.Equal("$item_stone", name(2));
            Assert.True(hud.m_requirementItems[2].activeSelf);
            Assert.Equal(Color.white, hud.m_requirementItems[0].transform.Find("res_icon").GetComponent<Image>().color);

            // Anyone else sees the row greyed.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Trol");
            hud.SetupPieceInfo(grove);
            Assert.Equal(Color.gray, hud.m_requirementItems[0].transform.Find("res_icon").GetComponent<Image>().color);

            // An unreserved piece keeps its rows.
            hud.m_requirementItems[0].transform.Find("res_name").GetComponent<TMP_Text>().text = "$item_wood";
            hud.SetupPieceInfo(new GameObject("piece_workbench").AddComponent<Piece>());
            Assert.Equal("$item_wood", name(0));
        }
    }
}

/*
 * Tests for the Trol race: its extra food slots, its passives, its body size, its sound command,
 * the true form's guard, dodge and attacks, the war totem's hiring, and Trol's Hammer. Each test
 * builds a fresh world through Trol, which binds the config and sets the progression state through
 * BossProgressionManager.DebugState. Each test then drives the game through real player calls and
 * engine steps. Several checks raise DebugState partway to unlock later features. Static state in
 * the food manager and the true-form model outlives a test, so Dispose puts it back after each
 * one.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Trol: the extra food slots, the passives, the size, Trol's Hammer, the true form, the war totem, the sounds.
    public class TrolTests : IDisposable
    {
        /// <summary>
        /// A directory unique to each test instance, named with a GUID in "N" form (hex digits with
        /// no hyphens), so tests that run side by side never share a config file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-trol-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, but the fields
        /// reset here are static. Without this reset, a debug state, leftover extra foods or a
        /// trolpose setting would leak into the next test.
        /// </summary>
        public void Dispose()
        {
            BossProgressionManager.DebugState = -1;
            TrolFoodManager.ExtraFoods.Clear();
            TrolFoodManager.ExtraFoods5.Clear();
            // These are the values the guard and dodge tests assume at start: the guard test
            // expects "Wakeup|0.13" before it runs any trolpose command.
            TrolTrueFormModel.GuardState = "Wakeup";
            TrolTrueFormModel.GuardTime = 0.13f;
            TrolTrueFormModel.DodgeState = "jump";
            TrolTrueFormModel.DodgeSpeed = 2f;
            // Ends any dodge a test left running, so the next test starts outside a roll.
            TrolTrueFormModel.EndDodge();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A fresh world and its local player made a Trol, every config bound as Awake binds it.
        internal static Player Trol(string dir, int state, string race = "Trol")
        {
            // The second argument makes the file save as soon as it is created, inside this test's
            // own directory.
            var config = new ConfigFile(Path.Combine(dir, "rov.cfg"), true);
            RaceTests.BindAll(config);
            TrolNose.Bind(config);
            // Sets the progression state before the world starts, so the first spawn already sees
            // it.
            BossProgressionManager.DebugState = state;
            Player player = TestWorld.Start();
            // The race is written both to the player's custom data and to the ZDO. Tests that
            // switch race change both, because different checks read from one place or the other.
            player.m_customData["Race"] = race;
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", race);
            return player;
        }

        /// <summary>
        /// Instance shortcut that reuses this test's directory.
        /// </summary>
        private Player Trol(int state) => Trol(dir, state);

        // An item prefab registered in ObjectDB; its ItemData is returned.
        internal static ItemDrop.ItemData Item(string name, Action<ItemDrop.ItemData.SharedData> shape)
        {
            // The GameObject is the prefab itself, and its ItemData points back to it as the drop
            // prefab so ObjectDB can resolve the item.
            var go = new GameObject(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            // Shared names take the "$item_" prefix, which is how Coins counts "$item_coins"
            // later.
            drop.m_itemData.m_shared.m_name = "$item_" + name;
            drop.m_itemData.m_dropPrefab = go;
            shape(drop.m_itemData.m_shared);
            ObjectDB.instance.m_items.Add(go);
            // Rebuilds ObjectDB's lookup tables so the new prefab can be found by name straight
            // away.
            ObjectDB.instance.UpdateRegisters();
            // Returns the prefab's own ItemData. Callers that put the item in an inventory Clone
            // it first, so the prefab's data never sits in a bag.
            return drop.m_itemData;
        }

        // A food in the player's inventory.
        private static ItemDrop.ItemData Food(Player player, string name, float hp)
        {
            // Stamina is half the health and burn time is 1000. The slot-4 check depends on this:
            // an update of 600 passes half of 1000.
            ItemDrop.ItemData food = Item(name, s =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                s.m_food = hp;
                s.m_foodStamina = hp / 2f;
                s.m_foodBurnTime = 1000f;
            }).Clone();
            player.GetInventory().AddItem(food);
            return food;
        }

        /// <summary>
        /// UseItem with the third argument true, then success is read as the item having left the
        /// inventory. A refused food stays in the bag, so this returns false.
        /// </summary>
        private static bool Eat(Player player, ItemDrop.ItemData food)
        {
            player.UseItem(player.GetInventory(), food, true);
            return !player.GetInventory().ContainsItem(food);
        }

        private static float FoodHealth(Player player)
        {
            // Only the health total is used; the stamina and eitr outputs are discarded.
            player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            return hp;
        }

        [Fact]
        public void AFourthFoodGoesToTheTrolSlotAndAFifthOnlyFromYagluth()
        {
            // At state 1, three normal foods fill the vanilla slots; the fourth food must not
            // raise the food count.
            Player player = Trol(1);
            for (int i = 0; i < 3; i++)
                Assert.True(Eat(player, Food(player, "Meat" + i, 10f)));
            Assert.Equal(3, player.GetFoods().Count);
            float three = FoodHealth(player);

            Assert.True(Eat(player, Food(player, "Fish", 20f)));
            Assert.Equal(3, player.GetFoods().Count);
            Assert.Equal("Fish", player.m_customData["TrolFood_Prefab"]);
            // The fourth food adds its full 20 health on top of the three 10-health meats.
            Assert.Equal(three + 20f, FoodHealth(player));

            // The same food again before half its time is refused, and a fifth waits for state 6.
            Assert.False(Eat(player, Food(player, "Fish", 20f)));
            // Bread is created once and kept, so the same item is refused at state 1 and then
            // accepted after DebugState becomes 6.
            ItemDrop.ItemData bread = Food(player, "Bread", 30f);
            Assert.False(Eat(player, bread));
            BossProgressionManager.DebugState = 6;
            Assert.True(Eat(player, bread));
            Assert.Equal("Bread", player.m_customData["TrolFood5_Prefab"]);
            // The total is the three meats plus 20 from fish and 30 from bread, so 50 above the
            // first three.
            Assert.Equal(three + 50f, FoodHealth(player));
            // With both extra slots full, Honey is refused.
            Assert.False(Eat(player, Food(player, "Honey", 5f)));

            // Slot 4 ticks with the food update and frees itself past half time.
            player.UpdateFood(600f, true);
            // After 600 of 1000 burn time, slot 4 is past half. Honey is accepted there and
            // replaces Fish, as TrolFood_Prefab now shows.
            Assert.True(Eat(player, Food(player, "Honey", 5f)));
            Assert.Equal("Honey", player.m_customData["TrolFood_Prefab"]);

            // ClearFood must drop the player from both extra-food dictionaries and remove the
            // fifth slot's saved prefab name.
            player.ClearFood();
            Assert.False(TrolFoodManager.ExtraFoods.ContainsKey(player));
            Assert.False(TrolFoodManager.ExtraFoods5.ContainsKey(player));
            Assert.False(player.m_customData.ContainsKey("TrolFood5_Prefab"));
        }

        [Fact]
        public void ExtraFoodsAreSavedAndComeBackOnSpawn()
        {
            Player player = Trol(6);
            for (int i = 0; i < 3; i++)
                Eat(player, Food(player, "Meat" + i, 10f));
            Eat(player, Food(player, "Fish", 20f));
            // An update of 100 is taken off the fish before saving, so the reload check below has
            // a known elapsed time.
            player.UpdateFood(100f, true);
            player.Save();

            // The dictionary is emptied, so the fish found after OnSpawned can only come from the
            // saved data.
            TrolFoodManager.ExtraFoods.Clear();
            player.OnSpawned();
            Player.Food fish = TrolFoodManager.ExtraFoods[player];
            Assert.Equal(100f, fish.m_time);
            // 100 of 1000 burn time is a fraction of 0.1, so the expected health is Lerp(20, 4,
            // 0.1) = 18.4, checked to three decimals.
            Assert.Equal(Mathf.Lerp(20f, 4f, 0.1f), fish.m_health, 3);

            // Another race loses them.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            player.m_customData["Race"] = "Human";
            player.OnSpawned();
            Assert.False(TrolFoodManager.ExtraFoods.ContainsKey(player));
            Assert.False(player.m_customData.ContainsKey("TrolFood_Prefab"));
        }

        [Fact]
        public void PassivesGrowWithTheProgressionState()
        {
            Player player = Trol(1);
            // With 3 armor per state, going from state 1 to state 4 adds three steps, giving the
            // +9 checked below.
            TrolConfig.ArmorBonusPerState.Value = 3f;
            float carry = player.GetMaxCarryWeight();
            float armor = player.GetBodyArmor();
            BossProgressionManager.DebugState = 4;
            // Carry weight is compared against the state-1 value: +50 at state 4 and +100 at state
            // 6.
            Assert.Equal(carry + 50f, player.GetMaxCarryWeight());
            Assert.Equal(armor + 9f, player.GetBodyArmor());
            BossProgressionManager.DebugState = 6;
            Assert.Equal(carry + 100f, player.GetMaxCarryWeight());

            float regen = 1f;
            // ModifyHealthRegen is expected to raise a base regen of 1 to 1.1.
            player.GetSEMan().ModifyHealthRegen(ref regen);
            Assert.Equal(1.1f, regen, 4);

            // Melee: Bonemass and Yagluth bonuses on clubs and axes, nothing on a bow.
            Character monster = RaceTests.Monster("Boar", Vector3.zero);
            // The first 10-blunt club strike takes 25 off the monster's 1000, so the club carries
            // the state-6 bonuses.
            Strike(player, monster, Skills.SkillType.Clubs, 10f);
            Assert.Equal(1000f - 25f, monster.GetHealth());
            // The bow strike takes only its plain 10, bringing the total to 35.
            Strike(player, monster, Skills.SkillType.Bows, 10f);
            Assert.Equal(1000f - 35f, monster.GetHealth());

            // Fire hurts a Trol half again as much; other races take it as it comes.
            TrolConfig.ArmorBonusPerState.Value = 0f;
            player.SetMaxHealth(500f);
            player.SetHealth(500f);
            Burn(player, monster, 10f);
            // 10 fire takes 15 from a Trol (500 to 485), which is half again as much.
            Assert.Equal(485f, player.GetHealth(), 3);
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            // Only the ZDO race is switched here; carry weight then falls to 200 below the Trol's
            // state-1 value.
            Assert.Equal(carry - 200f, player.GetMaxCarryWeight());
            Burn(player, monster, 10f);
            // As a Human the same 10 fire takes exactly 10 (485 to 475).
            Assert.Equal(475f, player.GetHealth(), 3);
        }

        private static void Strike(Player player, Character target, Skills.SkillType skill, float damage)
        {
            // Blunt damage with the given skill and the player as attacker, so the melee bonuses
            // can check both the skill and who struck.
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_skill = skill;
            hit.SetAttacker(player);
            target.Damage(hit);
        }

        /// <summary>
        /// The monster is the attacker here, so the fire lands on the player.
        /// </summary>
        private static void Burn(Player player, Character attacker, float fire)
        {
            var hit = new HitData();
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(attacker);
            player.Damage(hit);
        }

        [Fact]
        public void ATrolGrowsWithTheStateOnceTheNoseSettingsAreBound()
        {
            Player player = Trol(1);
            // The exception count is recorded first, so a rise after the steps shows that the
            // scaling code threw during the frames.
            int exceptions = EngineHost.ExceptionCount;
            Transform visual = player.transform.Find("Visual");
            // 150 frames are enough for the Visual child to settle at its state-1 scale of 1.2.
            EngineHost.Step(150);
            Assert.Equal(1.2f, visual.localScale.x);
            BossProgressionManager.DebugState = 6;
            EngineHost.Step(150);
            Assert.Equal(1.3f, visual.localScale.x);
            // The state the size follows is also published on the ZDO as RacesOfValheim_State.
            Assert.Equal(6, player.GetComponent<ZNetView>().GetZDO().GetInt("RacesOfValheim_State", 0));
            Assert.Equal(exceptions, EngineHost.ExceptionCount);
        }

        [Fact]
        public void TheTrolRaceLoadsItsEmbeddedClipsAndTheSoundCommandPlaysThem()
        {
            Player player = Trol(1);
            CommandManager.Instance.AddConsoleCommand(new TrolSoundCommand("trolsdeath", TrolSounds.Death));
            // Adding TrolRace to a new object loads the race's embedded clips. The five steps let
            // that loading run before the command is used.
            new GameObject("RacesOfValheim").AddComponent<TrolRace>();
            EngineHost.Step(5);

            Assert.True(Terminal.RunLine("trolsdeath"));
            // The sound plays on an object named "RoV_" plus the clip name, placed at the player's
            // position.
            GameObject sound = GameObject.Find("RoV_" + TrolSounds.Death);
            Assert.NotNull(sound);
            AudioSource source = sound.GetComponent<AudioSource>();
            Assert.Equal(TrolSounds.Death, source.clip.name);
            Assert.Equal(player.transform.position, sound.transform.position);
        }

        // A model of the true form under the player, its animator knowing the given states.
        private static Animator TrueFormModel(Player player, params string[] states)
        {
            // The animator knows a state only if its "Base Layer." full-path hash is in the
            // controller's state list.
            var controller = new RuntimeAnimatorController();
            foreach (string state in states)
                controller.m_stateHashes.Add(Animator.StringToHash("Base Layer." + state));
            // The model must carry LocalModelName and hold the Animator on a child named Body,
            // with the behaviour on the model root.
            var model = new GameObject(TrolTrueFormModel.LocalModelName);
            model.transform.SetParent(player.transform);
            var body = new GameObject("Body");
            body.transform.SetParent(model.transform);
            Animator anim = body.AddComponent<Animator>();
            anim.runtimeAnimatorController = controller;
            model.AddComponent<TrolTrueFormBehavior>();
            return anim;
        }

        [Fact]
        public void TheTrueFormHoldsAndPublishesTheGuardAndRollsWithTheDodgeTrolposeSets()
        {
            // State 5 is used for the true form tests.
            Player player = Trol(5);
            CommandManager.Instance.AddConsoleCommand(new TrolPoseCommand());
            Animator anim = TrueFormModel(player, "Wakeup", "punch", "jump", "Movement");
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();

            // Holding block for 20 frames freezes the animator (speed 0) on the guard state and
            // publishes "state|time" under GuardKey.
            player.m_blocking = true;
            EngineHost.Step(20);
            Assert.Equal("Wakeup|0.13", zdo.GetString(TrolTrueFormModel.GuardKey, ""));
            Assert.Equal(0f, anim.speed);
            Assert.Equal(Animator.StringToHash("Base Layer.Wakeup"), anim.GetCurrentAnimatorStateInfo(0).fullPathHash);

            // trolpose: a state of several words is matched whatever its case, the time clamped to 0-1.
            Terminal.RunLine("trolpose guard PUNCH 1.7");
            Assert.Equal("punch", TrolTrueFormModel.GuardState);
            Assert.Equal(1f, TrolTrueFormModel.GuardTime);
            // A multi-word name is stored whole, case kept as given. An unknown name such as
            // "nonsense" leaves the last valid guard state in place.
            Terminal.RunLine("trolpose guard swing log H");
            Assert.Equal("swing log H", TrolTrueFormModel.GuardState);
            Terminal.RunLine("trolpose guard nonsense 0.5");
            Assert.Equal("swing log H", TrolTrueFormModel.GuardState);
            Terminal.RunLine("trolpose guard punch 0.5");
            EngineHost.Step(20);
            Assert.Equal("punch|0.5", zdo.GetString(TrolTrueFormModel.GuardKey, ""));

            player.m_blocking = false;
            // Releasing block clears the published guard to an empty string and restores animator
            // speed 1.
            EngineHost.Step();
            Assert.Equal("", zdo.GetString(TrolTrueFormModel.GuardKey, ""));
            Assert.Equal(1f, anim.speed);

            // A roll plays the dodge state at the dodge speed (clamped to 0.25-5); "off" plays none.
            Terminal.RunLine("trolpose dodge jump 9");
            Assert.Equal(5f, TrolTrueFormModel.DodgeSpeed);
            // m_inDodge is private, so Traverse sets it to fake a roll without playing one.
            Traverse.Create(player).Field("m_inDodge").SetValue(true);
            EngineHost.Step();
            Assert.Equal(5f, anim.speed);
            Assert.Equal(Animator.StringToHash("Base Layer.jump"), anim.GetCurrentAnimatorStateInfo(0).fullPathHash);
            // A roll never publishes a guard.
            Assert.Equal("", zdo.GetString(TrolTrueFormModel.GuardKey, ""));

            Traverse.Create(player).Field("m_inDodge").SetValue(false);
            // "off" sets DodgeState to null. The animator is then put back on Movement at speed 1
            // and given 10 steps, so the later check shows the roll changed nothing.
            Terminal.RunLine("trolpose dodge off");
            Assert.Null(TrolTrueFormModel.DodgeState);
            anim.Play("Movement");
            anim.speed = 1f;
            EngineHost.Step(10);
            Traverse.Create(player).Field("m_inDodge").SetValue(true);
            EngineHost.Step();
            Assert.Equal(1f, anim.speed);
            Assert.Equal(Animator.StringToHash("Movement"), anim.GetCurrentAnimatorStateInfo(0).fullPathHash);
        }

        private static GameObject TrollItem(string name, Attack.AttackType type, float blunt, string animation = "attack")
        {
            ItemDrop.ItemData item = Item(name, s =>
            {
                s.m_attack.m_attackAnimation = animation;
                s.m_attack.m_attackType = type;
                s.m_damages.m_blunt = blunt;
            });
            return item.m_dropPrefab;
        }

        [Fact]
        public void TheTrueFormTakesItsAttacksFromTheTrollsOwnItemsAndScalesTheirDamage()
        {
            Player player = Trol(5);
            // The profiles are cached statically after their first read. Resetting the flag and
            // clearing the dictionary makes Get read them again from the troll set up below.
            Traverse.Create(typeof(TrolTrueFormModel)).Field("profilesRead").SetValue(false);
            Traverse.Create(typeof(TrolTrueFormModel)).Field("profiles").GetValue<System.Collections.IDictionary>().Clear();

            // The creature is named after TrolTrueFormModel.Creature and registered in ZNetScene,
            // so profile reading can find its default items.
            var troll = new GameObject(TrolTrueFormModel.Creature);
            Humanoid humanoid = troll.AddComponent<Humanoid>();
            // The boulder is given a projectile so it can serve as a throw attack.
            GameObject boulder = TrollItem("troll_boulder", Attack.AttackType.Horizontal, 40f, "throw");
            boulder.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = new GameObject("troll_projectile");
            humanoid.m_defaultItems = new[]
            {
                TrollItem("troll_kick", Attack.AttackType.Horizontal, 10f),
                TrollItem("troll_idle", Attack.AttackType.Horizontal, 10f, ""),
                TrollItem("troll_punch_left", Attack.AttackType.Horizontal, 70f, "punch"),
                TrollItem("troll_punch_right", Attack.AttackType.Horizontal, 99f, "punch"),
                TrollItem("troll_stomp", Attack.AttackType.Area, 90f, "groundslam"),
                boulder,
                TrollItem("troll_log_swing_v", Attack.AttackType.Vertical, 80f, "swing_v"),
                TrollItem("troll_log_swing_h", Attack.AttackType.Horizontal, 80f, "swing_h"),
            };
            ZNetScene.instance.m_prefabs.Add(troll);

            // Both punch items use the "punch" trigger. The expected profile is troll_punch_left
            // at 70 blunt, not the right punch at 99.
            TrolTrueFormModel.Profile punch = TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Punch);
            Assert.Equal("troll_punch_left", punch.Source);
            Assert.Equal("punch", punch.Trigger);
            Assert.Equal("troll_stomp", TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Slam).Source);
            Assert.Equal("troll_boulder", TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Throw).Source);
            Assert.Equal("troll_log_swing_v", TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.LogSwingV).Source);
            Assert.Equal("troll_log_swing_h", TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.LogSwingH).Source);

            // A share of the troll's damage, scaled by the Clubs skill; the profile itself is untouched.
            TrolConfig.TrueFormTrollDamageShare.Value = 0.5f;
            player.GetSkills().GetSkill(Skills.SkillType.Clubs).m_level = 100f;
            float blunt = TrolTrueFormModel.DamageFor(player, punch).m_blunt;
            Assert.InRange(blunt, 28f, 35f);
            // DamageFor returns a new scaled value; the cached profile keeps its 70.
            Assert.Equal(70f, punch.Damage.m_blunt);
        }

        // The vanilla placeholders and the Trol race's content, registered as CreateAllModAssets does.
        private static void TrolContent()
        {
            GameHost.LoadVanillaContent();
            TrolRace.Instance.CreateModAssets();
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        /// <summary>
        /// Counts by the shared name, which carries the "$item_" prefix.
        /// </summary>
        private static int Coins(Player player) => player.GetInventory().CountItems("$item_coins");

        [Fact]
        public void TheWarTotemHiresTroopsAtTheirPricesOnlyForATrol()
        {
            Player player = Trol(1);
            TrolContent();
            Piece totemPiece = ZNetScene.instance.GetPrefab(TrolTotem.PieceName).GetComponent<Piece>();

            // Only a trol may place the totem.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            player.m_customData["Race"] = "Human";
            Assert.False(player.PlacePiece(totemPiece, Vector3.right * 5f, Quaternion.identity, true, true));
            Assert.Null(PlacedAt(Vector3.right * 5f));
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Trol");
            player.m_customData["Race"] = "Trol";
            Assert.True(player.PlacePiece(totemPiece, Vector3.right * 5f, Quaternion.identity, true, true));
            TrolTotemBehaviour totem = PlacedAt(Vector3.right * 5f).GetComponent<TrolTotemBehaviour>();

            player.GetInventory().m_height = 40; // room for the purse in stacks of 50
            player.GetInventory().AddItem("Coins", 1000, 1, 0, 0L, "");
            // With 1000 coins, hiring a troll leaves 300, so a troll costs 700. It makes one group
            // with one thrall bound to the totem's position.
            totem.HireFromStore("troll");
            Assert.Equal(300, Coins(player));
            Assert.Equal(1, totem.CountGroups());
            Assert.Single(RaisedThrall.BoundTo(totem.transform.position));

            // Not enough coins, or a troop that waits for the king's head: nothing is taken.
            totem.HireFromStore("troll");
            totem.HireFromStore("goblin_patrol");
            Assert.Equal(300, Coins(player));
            Assert.Equal(1, totem.CountGroups());

            // Yagluth's drop crowns the totem from state 6; then the goblins come, six for 1400.
            player.GetInventory().AddItem("Coins", 9000, 1, 0, 0L, "");
            ItemDrop.ItemData drop = player.GetInventory().AddItem(TrolTotem.UpgradeItem, 1, 1, 0, 0L, "");
            // At state 1, using the upgrade item does not upgrade the totem; the same use at state
            // 6 does.
            totem.m_switch.m_onUse(totem.m_switch, player, drop);
            Assert.False(totem.IsUpgraded());
            BossProgressionManager.DebugState = 6;
            totem.m_switch.m_onUse(totem.m_switch, player, drop);
            Assert.True(totem.IsUpgraded());
            totem.HireFromStore("goblin_patrol");
            Assert.Equal(9300 - 1400, Coins(player));
            // Seven thralls are now bound: the first troll plus the six goblins.
            Assert.Equal(7, RaisedThrall.BoundTo(totem.transform.position).Count);

            // Five warbands at most.
            totem.HireFromStore("greydwarf_patrol");
            totem.HireFromStore("troll_summoned");
            totem.HireFromStore("goblin_band");
            Assert.Equal(9300 - 1400 - 400 - 900 - 2000, Coins(player));
            // A sixth group is refused, and the purse stays unchanged.
            totem.HireFromStore("troll");
            Assert.Equal(5, totem.CountGroups());
            Assert.Equal(9300 - 1400 - 400 - 900 - 2000, Coins(player));
        }

        // A build piece prefab with a network view.
        private static Piece PiecePrefab()
        {
            var go = new GameObject("piece_test");
            // The ZNetView gives each placed copy a ZDO, where the hammer stores its scale.
            go.AddComponent<ZNetView>();
            return go.AddComponent<Piece>();
        }

        /// <summary>
        /// Matches on exact position, so each test places at its own point. It returns null when
        /// nothing was placed there.
        /// </summary>
        private static Piece PlacedAt(Vector3 position)
        {
            foreach (Piece piece in UnityEngine.Object.FindObjectsOfType<Piece>())
                if (piece.transform.position == position)
                    return piece;
            return null;
        }

        [Fact]
        public void TrolsHammerPlacesPiecesEnlargedAndRemembersTheSize()
        {
            Player player = Trol(1);
            Piece piece = PiecePrefab();
            // An item named TrolsHammerItem.PrefabName marks Trol's Hammer. It is cloned so the
            // inventory holds its own copy.
            ItemDrop.ItemData hammer = Item(TrolsHammerItem.PrefabName, s => s.m_itemType = ItemDrop.ItemData.ItemType.Tool).Clone();
            player.GetInventory().AddItem(hammer);
            player.EquipItem(hammer);

            Assert.True(player.PlacePiece(piece, Vector3.right, Quaternion.identity, true, true));
            Piece placed = PlacedAt(Vector3.right);
            Assert.Equal(1.2f, placed.transform.localScale.x, 4);
            // The 1.2 scale is also written to the ZDO under ScaleKey, so it can be restored.
            // Placing is false again once placement ends.
            Assert.Equal(1.2f, placed.GetComponent<ZNetView>().GetZDO().GetFloat(TrolsHammerScaling.ScaleKey, 0f), 4);
            Assert.False(TrolsHammerScaling.Placing);

            // Switched off, or with the vanilla hammer, a piece keeps its size.
            TrolsHammerConfig.Enabled.Value = false;
            player.PlacePiece(piece, Vector3.up, Quaternion.identity, true, true);
            Assert.Equal(1f, PlacedAt(Vector3.up).transform.localScale.x);
            TrolsHammerConfig.Enabled.Value = true;
            ItemDrop.ItemData vanilla = Item("Hammer", s => s.m_itemType = ItemDrop.ItemData.ItemType.Tool).Clone();
            player.GetInventory().AddItem(vanilla);
            player.EquipItem(vanilla);
            player.PlacePiece(piece, Vector3.forward, Quaternion.identity, true, true);
            Assert.Equal(1f, PlacedAt(Vector3.forward).transform.localScale.x);

            // The ghost follows the hammer in hand.
            var ghost = new GameObject("ghost");
            // The ghost is private, so it is injected. Set up while the vanilla hammer is in hand,
            // it stays at 1; after re-equipping Trol's Hammer, the next update scales it to 1.2.
            Traverse.Create(player).Field("m_placementGhost").SetValue(ghost);
            player.SetupPlacementGhost();
            Assert.Equal(1f, ghost.transform.localScale.x);
            player.EquipItem(hammer);
            player.UpdatePlacementGhost(false);
            Assert.Equal(1.2f, ghost.transform.localScale.x, 4);
        }
    }
}

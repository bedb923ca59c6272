/*
 * Tests the Sverm race against a freshly started game world. Each test calls StartSverm to
 * register the race's content and make the local player a Sverm at a chosen progression tier, then
 * advances frames through EngineHost and checks results through the mod's static helpers. Prefab
 * and Item register objects with ZNetScene and ObjectDB only when the name is not already known,
 * so later calls for the same name reuse the first object. Time-based rules such as digestion, egg
 * laying, cooldowns and expiry are driven by RunSeconds, which turns seconds into frame steps.
 * Dispose undoes the Ravager form, the static tier override and the temporary config directory.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Sverm race: the Ravager Strain, the carapace, and the brood nest with its market.
    public class SvermTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so every test gets its own directory and
        /// config file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-sverm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by StartSverm; it stays null if a test fails before the world starts, which Dispose
        /// checks.
        /// </summary>
        private Player player;

        public void Dispose()
        {
            // The form is reset only if StartSverm got as far as spawning a player.
            if (player != null) SvermRavagerForm.HardResetForReset(player);
            // DebugState is static and some tests change it partway through, so it is set back to
            // -1 to keep the next test from starting at this test's tier.
            BossProgressionManager.DebugState = -1;
            // The recursive delete also removes the rov.cfg that the Bind calls wrote.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A fresh world with the Sverm content registered (from placeholders of the game's prefabs it
        // borrows), and the local player made a Sverm at the given tier.
        private void StartSverm(int state)
        {
            player = TestWorld.Start();
            // A ZNetView is added only when the spawned player lacks one, because later lines read
            // and write the player's ZDO.
            if (player.GetComponent<ZNetView>() == null) player.gameObject.AddComponent<ZNetView>();
            // One ConfigFile, saved on creation, is shared by all four Bind calls.
            var config = new ConfigFile(Path.Combine(dir, "rov.cfg"), true);
            SvermConfigManagement.Bind(config);
            SkeletonConfig.Bind(config);
            FactionsConfig.Bind(config);
            DebugConfig.Bind(config);
            // The game prefabs that the Sverm content builds on must exist before CreateModAssets
            // runs further down.
            Prefab("CreepProp_pillar01", typeof(ZNetView));
            Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            Prefab("SeekerBrood", typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI));
            Prefab("Tick", typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI));
            Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
            // Each of the three carapace pieces gets 20 armor. The Ravager test compares body
            // armor against the value they produce.
            Item("ArmorCarapaceChest", ItemDrop.ItemData.ItemType.Chest, 1).m_armor = 20f;
            Item("ArmorCarapaceLegs", ItemDrop.ItemData.ItemType.Legs, 1).m_armor = 20f;
            Item("HelmetCarapace", ItemDrop.ItemData.ItemType.Helmet, 1).m_armor = 20f;
            Prefab("BombBlob_Poison_projectile", typeof(ZNetView), typeof(Projectile)).GetComponent<Projectile>().m_damage.m_poison = 20f;
            // Slash, at 20 base and 5 per level, is the only damage set on the claw. The
            // unarmed-hit test compares against SvermClaws.GetReferenceDamage scaled by 0.7.
            var claw = Item("FistBjornClaw", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            claw.m_damages.m_slash = 20f;
            claw.m_damagesPerLevel.m_slash = 5f;
            // CreateModAssets runs only after every borrowed prefab exists. The
            // vanilla-prefabs-available event is raised next, so handlers registered by the race
            // can run.
            new GameObject("RacesOfValheim").AddComponent<SvermRace>().CreateModAssets();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // Sets the progression tier that the race code reads. For example, 5 leaves the
            // Ravager key locked and 6 unlocks it.
            BossProgressionManager.DebugState = state;
            // The race is written both to customData and to the ZDO. The stomach test later
            // switches both together.
            player.m_customData["Race"] = "Sverm";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Sverm");
            SvermRavagerForm.HardResetForReset(player);
            // Three frames run so the reset and the new race settle before the test acts.
            EngineHost.Step(3);
        }

        private static GameObject Prefab(string name, params Type[] components)
        {
            // A name already known to ZNetScene or ObjectDB returns the existing object, and the
            // components argument is then ignored. This is how the second "Troll" in Creature
            // reuses the first prefab.
            GameObject known = ZNetScene.instance.GetPrefab(name) ?? ObjectDB.instance.GetItemPrefab(name);
            if (known != null) return known;
            // The prefab sits under an inactive holder, so it never becomes active in the scene. A
            // copy made with Instantiate has no parent, so the copy is active.
            var holder = new GameObject(name + "Holder");
            holder.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            foreach (Type type in components) prefab.AddComponent(type);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        private static ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            // Goes through Prefab, so an existing item prefab is reused and then has its shared
            // data overwritten.
            GameObject prefab = Prefab(name, typeof(ItemDrop));
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // For example, "Wood" becomes "$item_wood", which is the name CountItems looks up in
            // the stomach test.
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            // The prefab is added only once, so repeated setup does not put duplicate entries into
            // ObjectDB.
            if (!ObjectDB.instance.m_items.Contains(prefab)) ObjectDB.instance.m_items.Add(prefab);
            return shared;
        }

        private static void Press(KeyCode key)
        {
            // A press spans two frames, one with the key held and one after release.
            EngineHost.PressKey(key);
            EngineHost.Step();
            EngineHost.ReleaseKey(key);
            EngineHost.Step();
        }

        /// <summary>
        /// SEMan keys status effects by the stable hash of their name, so the name is hashed the
        /// same way before the lookup.
        /// </summary>
        private static bool Has(Character c, string effect) => c.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        private static GameObject Build(string piece, Vector3 at) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(piece), at, Quaternion.identity);

        /// <summary>
        /// The frame count is rounded up, so at least the requested number of seconds passes.
        /// </summary>
        private static void RunSeconds(float seconds) => EngineHost.Step(Mathf.CeilToInt(seconds / EngineHost.FrameSeconds));

        [Fact]
        public void RavagerKeyTransformsFromTierSixButNotWhileTheTradeWindowIsOpen()
        {
            // At tier 5 the key does nothing.
            StartSverm(5);
            Press(KeyCode.G);
            RunSeconds(1.5f);
            Assert.False(Has(player, "SE_SvermRavagerForm"));

            // At tier 6 the key is still refused while a store window is showing.
            BossProgressionManager.DebugState = 6;
            var store = new GameObject("Store").AddComponent<StoreGui>();
            store.Show(new GameObject("Trader").AddComponent<Trader>());
            Press(KeyCode.G);
            RunSeconds(1.5f);
            Assert.False(Has(player, "SE_SvermRavagerForm"));

            // Once the window is hidden the key works. The active state is also recorded on the
            // player's ZDO under ActiveKey.
            store.Hide();
            Press(KeyCode.G);
            RunSeconds(1.5f);
            Assert.True(Has(player, "SE_SvermRavagerForm"));
            Assert.True(player.GetComponent<ZNetView>().GetZDO().GetBool(SvermRavagerForm.ActiveKey, false));
        }

        [Fact]
        public void RavagerFormDoublesOnlyTheLocalSvermsCarapace()
        {
            StartSverm(6);
            // A second, non-local player, marked Sverm in customData with tier 6 on its ZDO.
            var other = new GameObject("OtherPlayer");
            other.AddComponent<ZNetView>();
            Player remote = other.AddComponent<Player>();
            remote.m_customData["Race"] = "Sverm";
            other.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_SvermState", 6);

            // Both players get the same positive body armor from the carapace without equipping
            // anything here.
            float carapace = player.GetBodyArmor();
            Assert.True(carapace > 0f);
            Assert.Equal(carapace, remote.GetBodyArmor());

            Press(KeyCode.G);
            RunSeconds(1.5f);
            Assert.True(SvermRavagerForm.IsActive);
            // Only the local player's armor doubles. For example, 60 would become 120 while the
            // remote player's stays at 60.
            Assert.Equal(2f * carapace, player.GetBodyArmor());
            Assert.Equal(carapace, remote.GetBodyArmor());
        }

        [Fact]
        public void TheStomachTakesWhatFitsAndDigestsItIntoTheBankOverTime()
        {
            StartSverm(3);
            GameObject nest = Build(SvermHive.PieceName, new Vector3(5f, 0f, 5f));
            Transform hive = nest.transform;
            // A stage-1 hive starts with room for 1500.
            Assert.Equal(1500f, SvermBiomass.Capacity(hive));

            // A non-Sverm is turned away.
            for (int i = 0; i < 8; i++) player.GetInventory().AddItem("Wood", 50, 1, 0, 0L, "");
            SvermHiveStomach stomach = nest.GetComponentInChildren<SvermHiveStomach>();
            player.m_customData["Race"] = "Human";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            stomach.Interact(player, false, false);
            // The interaction by a Human takes nothing, so all 400 wood remain.
            Assert.Equal(400, player.GetInventory().CountItems("$item_wood"));

            // A stack a bite, 5 biomass a wood: six stacks fill the 1500, the seventh finds no room.
            player.m_customData["Race"] = "Sverm";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Sverm");
            // Every Interact returns true, even the seventh, which takes nothing. Six stacks × 50
            // × 5 = 1500 biomass, which leaves 100 wood.
            for (int i = 0; i < 7; i++) Assert.True(stomach.Interact(player, false, false));
            Assert.Equal(100, player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(1500f, SvermBiomass.Digesting(hive));
            Assert.Equal(0f, SvermBiomass.Space(hive));

            // Digestion moves 5 a second from the stomach to the bank.
            RunSeconds(10.5f);
            // 10.5 s × 5 = 52.5. The range allows for frame rounding.
            Assert.InRange(SvermBiomass.Bank(hive), 45f, 55f);
            // Digestion only moves biomass, so bank plus stomach always stays at 1500.
            Assert.Equal(1500f, SvermBiomass.Bank(hive) + SvermBiomass.Digesting(hive));
        }

        [Fact]
        public void EggsAreLaidEveryTwentySecondsUpToTheStageCap()
        {
            StartSverm(3);
            Transform hive = Build(SvermHive.PieceName, new Vector3(5f, 0f, 5f)).transform;
            EngineHost.Step();
            // No eggs exist in the first frame after building.
            Assert.Equal(0, SvermBroodEggs.Count(hive));

            // After 41 s, eggs have been laid at 20 s and 40 s.
            RunSeconds(41f);
            Assert.Equal(2, SvermBroodEggs.Count(hive));
            // Take removes both eggs. A further Take fails once the count is zero.
            Assert.True(SvermBroodEggs.Take(hive, 2));
            Assert.False(SvermBroodEggs.Take(hive, 1));

            // Another 200 s would lay ten eggs, but the count stops at the stage-1 cap of 6.
            // Advancing to stage 2 raises the cap to 7.
            RunSeconds(20f * 10f);
            Assert.Equal(6, SvermBroodEggs.Count(hive));
            SvermHiveStage.Advance(hive);
            Assert.Equal(7, SvermBroodEggs.Cap(hive));
        }

        [Fact]
        public void StageUpgradeCostsTheTankfulAndGrowsTheTankAndTheMound()
        {
            StartSverm(3);
            Transform hive = Build(SvermHive.PieceName, new Vector3(5f, 0f, 5f)).transform;
            SvermHiveBehaviour behaviour = hive.GetComponent<SvermHiveBehaviour>();
            Vector3 built = hive.localScale;
            // Goods are found by Id on the Shelf.
            SvermHiveGoods.Good stage2 = SvermHiveGoods.Shelf.Find(g => g.Id == "stage2");
            SvermHiveGoods.Good stage3 = SvermHiveGoods.Shelf.Find(g => g.Id == "stage3");
            Assert.Equal(1000f, stage2.Price);
            Assert.Equal(1500f, stage3.Price);

            // Refund adds to the bank. 999 is one short of stage 2's price of 1000.
            SvermBiomass.Refund(hive, 999f);
            Assert.False(SvermHiveGoods.Buy(stage2, behaviour, player));
            // Stage 3 is refused as well. RefusalFor returns a reason rather than null.
            Assert.NotNull(SvermHiveGoods.RefusalFor(stage3, behaviour));
            Assert.Equal(1, SvermHiveStage.Of(hive));

            // This brings the bank to exactly 1000.
            SvermBiomass.Refund(hive, 1f);
            Assert.True(SvermHiveGoods.Buy(stage2, behaviour, player));
            Assert.Equal(2, SvermHiveStage.Of(hive));
            // The whole price is taken, leaving 0, and capacity grows from 1500 to 2000.
            Assert.Equal(0f, SvermBiomass.Bank(hive));
            Assert.Equal(2000f, SvermBiomass.Capacity(hive));
            // Buying stage 2 again fails with the bank empty and the hive already at stage 2.
            Assert.False(SvermHiveGoods.Buy(stage2, behaviour, player));

            EngineHost.Step();
            // The mound's new size shows one frame later, as the built scale times ScaleOf(2).
            Assert.Equal(built * SvermHiveStage.ScaleOf(2), hive.localScale);
        }

        [Fact]
        public void ATroopCostsItsPriceAndAnEggAndWaitsOutItsCooldown()
        {
            StartSverm(3);
            Transform hive = Build(SvermHive.PieceName, new Vector3(5f, 0f, 5f)).transform;
            SvermHiveBehaviour behaviour = hive.GetComponent<SvermHiveBehaviour>();
            SvermHiveGoods.Good brood = SvermHiveGoods.Shelf.Find(g => g.Id == "troop_brood");
            // The bank starts at 1000.
            SvermBiomass.Refund(hive, 1000f);

            // No egg yet: refused, nothing spent.
            EngineHost.Step();
            // With no egg the purchase is refused and the bank is left untouched.
            Assert.False(SvermHiveGoods.Buy(brood, behaviour, player));
            Assert.Equal(1000f, SvermBiomass.Bank(hive));

            // After 41 s two eggs exist, so one buy costs 100 biomass (1000 to 900) and one egg,
            // and spawns one live brood of the first roster entry.
            RunSeconds(41f);
            Assert.True(SvermHiveGoods.Buy(brood, behaviour, player));
            Assert.Equal(900f, SvermBiomass.Bank(hive), 1);
            Assert.Equal(1, SvermBroodEggs.Count(hive));
            Assert.Equal(1, SvermBrood.CountAlive(behaviour, SvermBrood.Roster[0]));

            // The brood's 60 s cooldown refuses the next one, then lets it through.
            Assert.False(SvermHiveGoods.Buy(brood, behaviour, player));
            RunSeconds(61f);
            Assert.True(SvermHiveGoods.Buy(brood, behaviour, player));
            Assert.Equal(2, SvermBrood.CountAlive(behaviour, SvermBrood.Roster[0]));
        }

        [Fact]
        public void TheMarketWindowListsTheShelfAndBuysThroughItsButtons()
        {
            StartSverm(3);
            Transform hive = Build(SvermHive.PieceName, new Vector3(5f, 0f, 5f)).transform;
            GameObject market = Build(SvermHiveMarketPiece.PieceName, new Vector3(8f, 0f, 5f));
            var store = new GameObject("Store").AddComponent<StoreGui>();
            SvermBiomass.Refund(hive, 1000f);

            // Interacting with the market 3 m from the hive opens the store bound to that hive.
            Assert.True(market.GetComponent<SvermHiveMarket>().Interact(player, false, false));
            Assert.True(StoreGui.IsVisible());
            Assert.Same(hive.GetComponent<SvermHiveBehaviour>(), SvermHiveStore.ActiveHive(store));
            EngineHost.Step();
            // The coin text shows bank against capacity, here 1000 of 1500.
            Assert.Equal("1000 / 1500", store.m_coinText.text);

            // Only the stage upgrade is affordable and allowed now; its row is the one that can be pressed.
            Assert.True(EngineHost.Click(store.m_listElement.name + "(Clone)"));
            // The click has the same effect as a direct Buy: stage 2, and the bank drained from
            // 1000 to 0.
            Assert.Equal(2, SvermHiveStage.Of(hive));
            Assert.Equal(0f, SvermBiomass.Bank(hive));
        }

        private Character Creature(string name, Vector3 at)
        {
            // Creature reuses the prefab by name. Health is set on the prefab and the faction on
            // each copy.
            GameObject prefab = Prefab(name, typeof(ZNetView), typeof(Humanoid));
            prefab.GetComponent<Character>().m_health = 100f;
            Character c = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
            c.m_faction = Character.Faction.ForestMonsters;
            return c;
        }

        [Fact]
        public void TheCarapaceTakesMoreBluntAndSplashesAcidOnANearAttacker()
        {
            StartSverm(4);
            Character near = Creature("Troll", new Vector3(2f, 0f, 0f));
            Character far = Creature("Troll", new Vector3(10f, 0f, 0f));
            // Starts from 25 health so the losses are easy to read.
            player.SetHealth(25f);
            float nearHealth = near.GetHealth();

            var hit = new HitData();
            hit.m_damage.m_blunt = 10f;
            hit.SetAttacker(near);
            player.Damage(hit);
            // Blunt +40 %; the splash is 5 acid, and as the Sverm's own hit it carries the tier's 6 venom.
            Assert.Equal(25f - 14f, player.GetHealth(), 3);
            // The near attacker takes 5 acid plus 6 venom, which is 11.
            Assert.Equal(nearHealth - 11f, near.GetHealth(), 3);

            hit = new HitData();
            hit.m_damage.m_slash = 5f;
            hit.SetAttacker(far);
            player.Damage(hit);
            // Slash is not raised, so 5 more brings health to 6. The troll 10 m away is out of the
            // splash and keeps full health.
            Assert.Equal(25f - 19f, player.GetHealth(), 3);
            Assert.Equal(far.GetMaxHealth(), far.GetHealth());
        }

        [Fact]
        public void UnarmedSvermHitsStrikeWithClawsGradedByTierPlusVenom()
        {
            StartSverm(4);
            Character troll = Creature("Troll", new Vector3(2f, 0f, 0f));
            var hit = new HitData();
            // The 6 blunt set here is replaced rather than added to. Afterwards blunt equals 0.7 ×
            // the reference.
            hit.m_damage.m_blunt = 6f;
            // The hit is marked unarmed and comes from the Sverm player.
            hit.m_skill = Skills.SkillType.Unarmed;
            hit.SetAttacker(player);
            troll.Damage(hit);

            // The reference claws at quality 4 (the process reads them once) at 70 %, and 6 venom at tier 4.
            HitData.DamageTypes reference = SvermClaws.GetReferenceDamage();
            Assert.True(reference.m_slash > 0f);
            Assert.Equal(reference.m_slash * 0.7f, hit.m_damage.m_slash, 3);
            Assert.Equal(reference.m_pierce * 0.7f, hit.m_damage.m_pierce, 3);
            Assert.Equal(reference.m_blunt * 0.7f, hit.m_damage.m_blunt, 3);
            Assert.Equal(6f, hit.m_damage.m_poison, 3);
        }

        [Fact]
        public void ABlisterTickBurstsOnceOnACreatureWithTwoColliders()
        {
            StartSverm(3);
            Transform hive = Build(SvermHive.PieceName, new Vector3(5f, 0f, 5f)).transform;
            Character troll = Creature("Troll", new Vector3(5f, 0f, 5f));
            // The troll gets a collider on its root and another on a child, so the blast overlaps
            // the creature twice.
            troll.gameObject.AddComponent<CapsuleCollider>();
            var arm = new GameObject("Arm");
            arm.transform.SetParent(troll.transform, false);
            arm.AddComponent<CapsuleCollider>();
            float health = troll.GetHealth();

            // The blast is counted once a creature, not once a collider.
            Assert.True(SvermBlisterTick.Hatch(hive.GetComponent<SvermHiveBehaviour>()));
            RunSeconds(3f);
            // The blast takes 20 once, not 40.
            Assert.Equal(health - 20f, troll.GetHealth(), 3);
        }

        [Fact]
        public void AGjallsDaughterExpiresEvenWhenAnotherPeerHoldsIt()
        {
            StartSverm(3);
            // A brood troop is built from the prefix plus "SeekerBrood" and becomes the shot's
            // owner.
            Character troop = Build(SvermBrood.PrefabPrefix + "SeekerBrood", new Vector3(5f, 0f, 0f)).GetComponent<Character>();
            var shot = new GameObject("GjallShot").AddComponent<Projectile>();
            shot.m_spawnOnHit = ZNetScene.instance.GetPrefab("Tick");
            shot.Setup(troop, Vector3.down, -1f, null, null, null);
            // The hit spawns the Tick prefab from m_spawnOnHit, and Unity names the copy
            // "Tick(Clone)".
            shot.OnHit(null, Vector3.zero, false, Vector3.up);
            Character daughter = Array.Find(UnityEngine.Object.FindObjectsOfType<Character>(), c => c.name == "Tick(Clone)");
            Assert.NotNull(daughter);

            // Held by another peer when its 45 s run out, it is still taken away.
            daughter.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
            RunSeconds(46f);
            // Unity's == reports a destroyed object as null, so this proves it was removed after
            // 46 s, past its 45 s.
            Assert.True(daughter == null);
        }
    }
}

/*
 * Builds a world for the Skeleton race and checks its rules by their visible effects. The rules
 * covered are tiered health, fatigue and food, resurrection, life steal and poison, the undead
 * truce, muted messages, the summon key, the evil laugh, sentries, the fire aura, the bone ship's
 * sail and raised thralls. StartSkeleton starts a world, binds the config, runs an optional
 * callback that registers extra prefabs, builds the race content and marks the local player as a
 * Skeleton at a tier. The callback must run before content creation, because the race copies or
 * looks up those prefabs then. Prefab, Food and Item register minimal prefabs in ZNetScene and
 * ObjectDB, and EngineHost steps frames so patches and components act.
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
    // The Skeleton race through its component, its patches and its registered content.
    public class SkeletonTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp folder for its config file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-skeleton-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by StartSkeleton and used by every test after it.
        /// </summary>
        private Player player;

        public void Dispose()
        {
            BossProgressionManager.DebugState = -1;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A fresh world with the Skeleton race's content registered, and the local player made a Skeleton
        // at the given tier, as the race menu does.
        private void StartSkeleton(int state, Action beforeContent = null)
        {
            player = TestWorld.Start();
            // The ZDO read and written below needs a ZNetView on the player.
            if (player.GetComponent<ZNetView>() == null) player.gameObject.AddComponent<ZNetView>();
            var config = new ConfigFile(Path.Combine(dir, "rov.cfg"), true);
            SkeletonConfig.Bind(config);
            FactionsConfig.Bind(config);
            DebugConfig.Bind(config);
            // Runs before CreateModAssets, so prefabs registered here exist when the race content
            // is built from them.
            beforeContent?.Invoke();
            new GameObject("RacesOfValheim").AddComponent<SkeletonRace>().CreateModAssets();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            BossProgressionManager.DebugState = state;
            // The race is stored both in custom data and in the ZDO.
            player.m_customData["Race"] = "Skeleton";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Skeleton");
            // Gives the player the race's stats effect, as picking the race would.
            player.GetSEMan().AddStatusEffect("SE_SkeletonStats".GetStableHashCode(), true);
            EngineHost.Step(3);
        }

        /// <summary>
        /// Returns a prefab already known to ZNetScene; otherwise it builds one under an inactive
        /// holder so its components do not wake until a copy is instantiated.
        /// </summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            GameObject known = ZNetScene.instance.GetPrefab(name);
            if (known != null) return known;
            var holder = new GameObject(name + "Holder");
            holder.SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            foreach (Type type in components) prefab.AddComponent(type);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>
        /// Registers a consumable with the given health and stamina and a 1200 s burn time;
        /// ObjectDB gets it only once.
        /// </summary>
        private static void Food(string name, float health, float stamina)
        {
            GameObject prefab = Prefab(name, typeof(ItemDrop));
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodBurnTime = 1200f;
            if (!ObjectDB.instance.m_items.Contains(prefab)) ObjectDB.instance.m_items.Add(prefab);
        }

        /// <summary>
        /// An attacker is set only when one is given, so unattributed blows count as kills by
        /// nobody.
        /// </summary>
        private static HitData Blow(float blunt, Character attacker = null)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            if (attacker != null) hit.SetAttacker(attacker);
            return hit;
        }

        private static bool Has(Character c, string effect) => c.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        [Fact]
        public void MaxHealthIsBaseHealthPlusTheTierBonusUnlessMortalFoodIsEaten()
        {
            StartSkeleton(1);
            // Indexed by tier; index 0 is unused. At tier 5, for example, max health is base HP +
            // 125.
            int[] bonus = { 0, 25, 45, 65, 90, 125, 165, 215, 275 };
            for (int state = 1; state <= 8; state++)
            {
                BossProgressionManager.DebugState = state;
                EngineHost.Step();
                Assert.Equal(player.m_baseHP + bonus[state], player.GetMaxHealth());
            }

            SkeletonConfig.EatsMortalFood.Value = true;
            player.ClearFood();
            EngineHost.Step();
            // With mortal food allowed and nothing eaten, the tier bonus is gone and max health
            // falls to base HP.
            Assert.Equal(player.m_baseHP, player.GetMaxHealth());
        }

        [Fact]
        public void FatigueGivesTheStaminaOfTheStandInMealsAndNoFatigueSpendsNone()
        {
            StartSkeleton(1, () =>
            {
                Food("G7Broth", 10f, 20f);
                Food("G7Bread", 8f, 30f);
                Food("G7Jerky", 7f, 25f);
            });
            SkeletonConfig.FeelsFatigue.Value = true;
            EngineHost.Step(2);
            // The three meals (25 health in all) stand in for food; their stamina counts.
            Assert.Equal(player.m_baseStamina + 75f, player.GetMaxStamina());
            player.AddStamina(100f);
            player.UseStamina(10f);
            Assert.Equal(player.GetMaxStamina() - 10f, player.GetStamina());

            SkeletonConfig.FeelsFatigue.Value = false;
            float before = player.GetStamina();
            player.UseStamina(10f);
            // With fatigue off, spending stamina leaves it unchanged.
            Assert.Equal(before, player.GetStamina());
        }

        [Fact]
        public void LethalHitRaisesTheSkeletonOnceUntilTheCooldownRunsOut()
        {
            StartSkeleton(6);
            SkeletonConfig.ResurrectionCooldown.Value = 2f;

            // A 5000 blunt blow is lethal; at tier 6 it raises the player at full health, starts
            // the cooldown and stamps the ZDO key.
            player.Damage(Blow(5000f));
            Assert.False(player.IsDead());
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            Assert.True(Has(player, "SE_SkeletonResurrectCooldown"));
            Assert.True(player.GetComponent<ZNetView>().GetZDO().GetLong(SkeletonRise.ZdoKey, 0L) > 0L);

            // The cooldown runs out and the next lethal hit raises again; then one during the cooldown kills.
            EngineHost.Step(150);
            Assert.False(Has(player, "SE_SkeletonResurrectCooldown"));
            player.Damage(Blow(5000f));
            Assert.False(player.IsDead());
            // The second blow falls inside the fresh cooldown, so it kills.
            player.Damage(Blow(5000f));
            Assert.True(player.IsDead());
        }

        [Fact]
        public void BelowTierSixALethalHitKills()
        {
            StartSkeleton(5);
            player.Damage(Blow(5000f));
            Assert.True(player.IsDead());
        }

        [Fact]
        public void MortalFoodIsRefusedAndStaysInTheBag()
        {
            StartSkeleton(3, () => Food("G7Broth", 10f, 20f));
            ItemDrop.ItemData broth = player.GetInventory().AddItem("G7Broth", 1, 1, 0, 0L, "");
            Assert.NotNull(broth);

            // The skeleton refuses the food, so it is neither used up nor added to the foods.
            player.UseItem(player.GetInventory(), broth, true);

            Assert.Equal(1, player.GetInventory().CountItems("$item_G7Broth"));
            Assert.DoesNotContain(player.GetFoods(), f => f.m_name == "G7Broth");
        }

        [Fact]
        public void SkeletonHitsStealLifeAndAddPoisonByTier()
        {
            StartSkeleton(4);
            var boar = UnityEngine.Object.Instantiate(Prefab("G7Boar", typeof(ZNetView), typeof(Humanoid)));
            player.SetHealth(50f);

            HitData hit = Blow(40f, player);
            boar.GetComponent<Character>().Damage(hit);

            // Tier 4: 15 % of the physical damage comes back as health, and poison is added to the blow.
            Assert.Equal(56f, player.GetHealth(), 3);
            // The poison is written into the caller's HitData, so it can be read back after the
            // hit.
            Assert.Equal(SkeletonConfig.PoisonAttackBonus.Value, hit.m_damage.m_poison);
        }

        [Fact]
        public void UndeadAreNoEnemyOfASkeletonWhileTheTruceHolds()
        {
            StartSkeleton(2);
            Character draugr = UnityEngine.Object.Instantiate(Prefab("Skeleton_Mountains", typeof(ZNetView), typeof(Humanoid))).GetComponent<Character>();
            draugr.m_faction = Character.Faction.Undead;
            Character troll = UnityEngine.Object.Instantiate(Prefab("Troll", typeof(ZNetView), typeof(Humanoid))).GetComponent<Character>();
            troll.m_faction = Character.Faction.ForestMonsters;

            // An Undead monster is no enemy of a Skeleton player, while a ForestMonsters troll
            // still is.
            Assert.False(BaseAI.IsEnemy(draugr, player));
            Assert.True(BaseAI.IsEnemy(troll, player));

            player.m_customData["Race"] = "Human";
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            // Once the race is Human in both places, the same undead is an enemy again.
            Assert.True(BaseAI.IsEnemy(draugr, player));
        }

        [Fact]
        public void AMessageShownThreeTimesWithinFiveSecondsIsMuted()
        {
            StartSkeleton(1);
            // Shown messages are counted in the captured console output; Console.Out is put back
            // in finally even if a call throws.
            var hud = new GameObject("Hud").AddComponent<MessageHud>();
            var output = new StringWriter();
            TextWriter was = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    hud.ShowMessage(MessageHud.MessageType.TopLeft, "g7 picked up a stone");
                    EngineHost.Step();
                }
                hud.ShowMessage(MessageHud.MessageType.TopLeft, "g7 you are resting");
                hud.ShowMessage(MessageHud.MessageType.TopLeft, "g7 you are resting");
                hud.ShowMessage(MessageHud.MessageType.TopLeft, "g7 you are resting");
            }
            finally
            {
                System.Console.SetOut(was);
            }
            string shown = output.ToString();
            // Of four identical messages one frame apart, two reach the output.
            Assert.Equal(2, CountOf(shown, "g7 picked up a stone"));
            // Three copies of another text in the same frame all show.
            Assert.Equal(3, CountOf(shown, "g7 you are resting"));
        }

        /// <summary>
        /// Counts ordinal matches. The search resumes one character after each hit, so overlaps
        /// count: "aa" occurs twice in "aaa".
        /// </summary>
        private static int CountOf(string text, string part)
        {
            int count = 0;
            for (int at = text.IndexOf(part, StringComparison.Ordinal); at >= 0; at = text.IndexOf(part, at + 1, StringComparison.Ordinal))
                count++;
            return count;
        }

        [Fact]
        public void TheSummonToggleKeyWorksFromTierSevenAndShowsTheRaiseDeadIcon()
        {
            StartSkeleton(6);
            // Press and release over two frames gives one toggle of the key.
            EngineHost.PressKey(KeyCode.G);
            EngineHost.Step();
            EngineHost.ReleaseKey(KeyCode.G);
            EngineHost.Step();
            Assert.True(SkeletonRace.SummonOnKillEnabled);
            // At tier 6 the toggle turns on, but the icon needs tier 7.
            Assert.False(Has(player, "SE_SkeletonRaiseDead"));

            BossProgressionManager.DebugState = 7;
            EngineHost.Step();
            Assert.True(Has(player, "SE_SkeletonRaiseDead"));
            EngineHost.PressKey(KeyCode.G);
            EngineHost.Step();
            EngineHost.ReleaseKey(KeyCode.G);
            EngineHost.Step();
            // A second press at tier 7 turns summoning off and takes the icon away.
            Assert.False(SkeletonRace.SummonOnKillEnabled);
            Assert.False(Has(player, "SE_SkeletonRaiseDead"));
        }

        [Fact]
        public void EvilLaughCommandStampsTheLaughOnlyForASkeleton()
        {
            StartSkeleton(1);
            // Terminal.RunLine needs a Console in the scene.
            new GameObject("Console").AddComponent<Console>();
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new EvilLaughCommand());
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();

            Terminal.RunLine("evillaugh");
            Assert.True(zdo.GetLong(SkeletonEvilLaugh.ZdoKey, 0L) > 0L);

            // Clearing the key first lets the check below show that a Human's laugh leaves it at
            // 0.
            zdo.Set(SkeletonEvilLaugh.ZdoKey, 0L);
            player.m_customData["Race"] = "Human";
            zdo.Set("RacesOfValheim_Race", "Human");
            Terminal.RunLine("evillaugh");
            Assert.Equal(0L, zdo.GetLong(SkeletonEvilLaugh.ZdoKey, 0L));
        }

        /// <summary>
        /// Registers a networked item prefab that can be dropped in the world.
        /// </summary>
        private static void Item(string name)
        {
            GameObject prefab = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name;
            if (!ObjectDB.instance.m_items.Contains(prefab)) ObjectDB.instance.m_items.Add(prefab);
        }

        [Fact]
        public void ASentryRaisedFromItsPieceGivesBackItsCostWhenItDies()
        {
            StartSkeleton(1, () =>
            {
                Item("Ruby");
                Item("TrophySkeleton");
                Item("BoneFragments");
                // The sentry and its piece are built from these prefabs, so they are registered
                // before the race content.
                Prefab("Skeleton", typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop));
                Prefab("ArmorStand", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            });
            // The local player learns the piece on spawn.
            player.OnSpawned();
            Assert.Contains(SkeletonSentry.DisplayName, player.m_knownRecipes);

            // Placing the seed piece raises a tamed sentry of speed 0 within two frames.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(SkeletonSentry.SeedPieceName), new Vector3(3f, 0f, 3f), Quaternion.identity);
            EngineHost.Step(2);
            Character sentry = Array.Find(Character.GetAllCharacters().ToArray(), c => c.name.StartsWith(SkeletonSentry.SentryName));
            Assert.NotNull(sentry);
            Assert.True(sentry.IsTamed());
            Assert.Equal(0f, sentry.m_speed);

            sentry.Damage(Blow(1e6f));
            EngineHost.Step();

            // Unity names an instantiated copy "<name>(Clone)", so drops are counted by that name.
            int Dropped(string item) => Array.FindAll(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.name == item + "(Clone)").Length;
            Assert.Equal(1, Dropped(SkeletonBonePile.SoulStoneName));
            Assert.Equal(1, Dropped("TrophySkeleton"));
            // The drops give back the cost: one soul stone, one trophy and BoneCost bone
            // fragments.
            Assert.Equal(SkeletonSentry.BoneCost, Dropped("BoneFragments"));
        }

        [Fact]
        public void FromTierFiveTheFireAuraBurnsAroundTheSkeletonAndIsShown()
        {
            // The flame source is looked up once a process; this world has its own torch.
            typeof(SkeletonVisuals).GetField("flameSourceResolved", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            StartSkeleton(4, () =>
            {
                // The aura's flames are taken from this torch's ParticleSystem child.
                GameObject torch = Prefab("piece_groundtorch_wood", typeof(ZNetView), typeof(Piece));
                var flames = new GameObject("flames");
                flames.transform.SetParent(torch.transform, false);
                flames.AddComponent<ParticleSystem>();
            });
            // At tier 4 there is no aura.
            Assert.Null(player.transform.Find("SkeletonFireAuraVFX"));

            BossProgressionManager.DebugState = 5;
            EngineHost.Step();
            Transform aura = player.transform.Find("SkeletonFireAuraVFX");
            Assert.NotNull(aura);
            Assert.NotNull(aura.GetComponentInChildren<ParticleSystem>());

            BossProgressionManager.DebugState = 4;
            // Falling back to tier 4 takes the aura away within two frames.
            EngineHost.Step(2);
            Assert.Null(player.transform.Find("SkeletonFireAuraVFX"));
        }

        [Fact]
        public void OneAuraTickBurnsACreatureOfTwoCollidersOnce()
        {
            StartSkeleton(4);
            Character troll = UnityEngine.Object.Instantiate(Prefab("G7Troll", typeof(ZNetView), typeof(Humanoid)), new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            troll.m_faction = Character.Faction.ForestMonsters;
            troll.SetMaxHealth(500f);
            troll.SetHealth(500f);
            // A capsule on the root and a box on a child make two colliders for one creature.
            troll.gameObject.AddComponent<CapsuleCollider>();
            var arm = new GameObject("arm");
            arm.transform.SetParent(troll.transform, false);
            arm.AddComponent<BoxCollider>();

            // One tick a second: the first comes within these 50 frames. Its fire carries the poison of a skeleton's hits.
            BossProgressionManager.DebugState = 5;
            EngineHost.Step(50);
            // The troll loses one tick of fire and one poison bonus, not two of each.
            Assert.Equal(500f - SkeletonConfig.FireAuraDamagePerTick.Value - SkeletonConfig.PoisonAttackBonus.Value, troll.GetHealth());
        }

        [Fact]
        public void TheBoneShipsSailIsMostlyClothInsideItsRaggedEdge()
        {
            StartSkeleton(1, () =>
            {
                var cloth = new GameObject("Sail");
                cloth.transform.SetParent(Prefab("Karve", typeof(ZNetView), typeof(Piece)).transform, false);
                // A 1×1 texture on a material named Karve_sail serves as the sail that BoneKarve
                // is built from.
                cloth.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Karve_sail", mainTexture = new Texture2D(1, 1) };
            });
            // The bone ship's sail gets its own texture with holes and a ragged edge.
            var sail = (Texture2D)PrefabManager.Instance.GetPrefab("BoneKarve").transform.Find("Sail").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            Color32[] pixels = sail.GetPixels32();
            // Holes and the ragged edge together leave less than half of it clear.
            Assert.True(Array.FindAll(pixels, p => p.a == 0).Length < pixels.Length / 2);
        }

        [Fact]
        public void FromTierSevenKillsRaiseTamedThrallsUpToTheCap()
        {
            // Thralls are raised from this prefab, so it is registered before the race content.
            StartSkeleton(6, () => Prefab("Skeleton_NoArcher", typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(ZSyncAnimation)));
            GameObject boar = Prefab("Boar", typeof(ZNetView), typeof(Humanoid));
            // Counts living thralls by name prefix.
            int Thralls() => Character.GetAllCharacters().FindAll(c => c.name.StartsWith(SkeletonBonePile.ThrallMeleeName) && !c.IsDead()).Count;
            // Each kill makes a boar and kills it with a blow credited to the player.
            void Kill() => UnityEngine.Object.Instantiate(boar, new Vector3(4f, 0f, 4f), Quaternion.identity).GetComponent<Character>().Damage(Blow(1e6f, player));

            Kill();
            // At tier 6 a kill raises nothing.
            Assert.Equal(0, Thralls());

            BossProgressionManager.DebugState = 7;
            for (int i = 0; i < 4; i++) Kill();
            // Four kills at tier 7 raise only three thralls.
            Assert.Equal(3, Thralls());
            Character thrall = Character.GetAllCharacters().Find(c => c.name.StartsWith(SkeletonBonePile.ThrallMeleeName));
            Assert.True(thrall.IsTamed());
            Assert.Equal(Character.Faction.Players, thrall.m_faction);
            // A thrall is tamed, sides with the players and follows the player who made the kill.
            Assert.Same(player.gameObject, thrall.GetComponent<MonsterAI>().GetFollowTarget());

            // A kill by something else raises nothing.
            BossProgressionManager.DebugState = 8;
            // This blow has no attacker, so no thrall rises even at tier 8.
            UnityEngine.Object.Instantiate(boar).GetComponent<Character>().Damage(Blow(1e6f));
            Assert.Equal(3, Thralls());
        }
    }
}

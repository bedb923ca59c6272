/*
 * Drives the game's Player through EngineHost, which steps frames and presses or releases keys,
 * and checks the plugin's patches by their visible results: fly speeds and headings, stamina,
 * health, eitr and status effects. Each test makes a local player with config bound to a fresh
 * file in its own temp folder. It then forces a progression tier through
 * BossProgressionManager.DebugState before stepping or calling the patched game methods. Several
 * pieces of state are static and shared between tests. Dispose therefore unregisters the test's
 * flyer, resets DebugState and EngineHost and deletes the folder, and the claws test clears the
 * claws' static fields before it starts.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The shared directed flight, Skadi's frost rules, the race claws and the golem seed.
    public class SkadiFlightTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and config
        /// file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-skadi-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One flyer per test; its Flies and Powers fields are flipped mid-test to switch IsFlying
        /// and CanPower.
        /// </summary>
        private readonly Flyer flyer = new Flyer();

        public void Dispose()
        {
            // Unregistering first keeps DirectedFlight from steering the next test's player with
            // this flyer.
            DirectedFlight.Unregister(flyer);
            // Resets the forced tier so a tier set here does not carry into the next test.
            BossProgressionManager.DebugState = -1;
            EngineHost.Reset();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Binds every config section to a fresh file before the player exists, then builds a
        /// networked player of the given race; the flight tests pass null because flight does not
        /// hang on race.
        /// </summary>
        private Player LocalPlayer(string race)
        {
            RaceTests.BindAll(new ConfigFile(Path.Combine(dir, "rov.cfg"), true));
            return RaceTests.NetPlayer(race);
        }

        /// <summary>
        /// Every speed is distinct, so each asserted m_flySlowSpeed names one mode: 4 glide, 12
        /// boost, 20 sprint, 3 reverse, 6 liftoff, and 0 while hovering.
        /// </summary>
        private sealed class Flyer : IDirectedFlyer
        {
            public bool Flies = true;
            public bool Powers = true;
            public bool IsFlying => Flies;
            /// <summary>
            /// The flight code stamps this when W powers a beat; the test pushes it 5 s into the
            /// past to force a glide.
            /// </summary>
            public float LastPoweredTime { get; set; }
            public float TurnSpeed => 90f;
            public float GlideSpeed => 4f;
            public float BoostSpeed => 12f;
            public float SprintSpeed => 20f;
            public float ReverseSpeed => 3f;
            public float LiftoffSpeed => 6f;
            /// <summary>
            /// After power is lost the flyer hovers at speed 0 for up to this long, then glides.
            /// </summary>
            public float HoverSeconds => 1f;
            public float PoweredStaminaPerSecond => 10f;
            public float SprintStaminaPerSecond => 4f;
            public bool CanPower => Powers;
        }

        /// <summary>
        /// Releases every KeyCode not listed, then presses the listed ones, then steps one frame so
        /// the input is read; Hold() with no keys releases everything.
        /// </summary>
        private static void Hold(params KeyCode[] keys)
        {
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (Array.IndexOf(keys, key) < 0) EngineHost.ReleaseKey(key);
            }
            foreach (KeyCode key in keys)
            {
                EngineHost.PressKey(key);
            }
            EngineHost.Step();
        }

        [Fact]
        public void DirectedFlightSteersTheLocalFlyerByTheHeldKeys()
        {
            Player player = LocalPlayer(null);
            var self = Traverse.Create(player);
            // The field is private, so Traverse sets it; the player must be off the ground for the
            // flight paths to run.
            self.Field("m_onGround").SetValue(false);
            player.m_lookDir = Vector3.forward;
            DirectedFlight.Register(flyer);
            EngineHost.Step();

            // Nothing held, last beat long ago: a glide down along the heading.
            flyer.LastPoweredTime = Time.time - 5f;
            // Heading forward while gliding tilts down: (0, -0.4, 1) normalised has y = -0.4 /
            // sqrt(1.16), about -0.371.
            player.UpdateFlying(0.5f);
            Assert.Equal(4f, player.m_flySlowSpeed);
            Assert.Equal(90f, self.Field<float>("m_flyTurnSpeed").Value);
            Assert.Equal(new Vector3(0f, -0.4f, 1f).normalized.y, player.m_moveDir.y, 3);

            // W is powered flight: boost, paid with stamina; Shift sprints on top.
            float stamina = player.GetStamina();
            Hold(KeyCode.W);
            player.UpdateFlying(0.5f);
            Assert.Equal(12f, player.m_flySlowSpeed);
            Assert.Equal(Vector3.forward, player.m_moveDir);
            // W costs 10 stamina per second, so 0.5 s costs 5.
            Assert.Equal(stamina - 5f, player.GetStamina(), 3);
            // A powered beat stamps the current Time.time.
            Assert.Equal(Time.time, flyer.LastPoweredTime);
            Hold(KeyCode.W, KeyCode.LeftShift);
            player.UpdateFlying(0.5f);
            Assert.Equal(20f, player.m_flySlowSpeed);
            // With Shift the cost is (10 + 4) × 0.5 = 7 more, so 12 below the starting stamina.
            Assert.Equal(stamina - 12f, player.GetStamina(), 3);

            // S flies in reverse, and the camera keeps the facing.
            Hold(KeyCode.S);
            player.UpdateFlying(0.5f);
            Assert.Equal(3f, player.m_flySlowSpeed);
            Assert.Equal(Vector3.back, player.m_moveDir);
            // Reversing is a static flag on the patch, and the camera keeps rotating with the
            // player while it is set.
            Assert.True(DirectedFlightPatch.Reversing);
            Assert.True(player.AlwaysRotateCamera());

            // A flyer that may not power hovers out its last beat instead, then glides.
            flyer.Powers = false;
            // S is still held, but with CanPower false the last beat was just stamped, so the
            // flyer hovers at 0 and reversing stops.
            player.UpdateFlying(0.5f);
            Assert.False(DirectedFlightPatch.Reversing);
            Assert.Equal(0f, player.m_flySlowSpeed);
            // Sixty frames outlast the 1 s HoverSeconds, so the next update glides.
            EngineHost.Step(60);
            player.UpdateFlying(0.5f);
            Assert.Equal(4f, player.m_flySlowSpeed);

            // Out of stamina, W does not power either.
            flyer.Powers = true;
            // Draining stamina blocks powered flight even though CanPower is true.
            player.UseStamina(1000f);
            Hold(KeyCode.W);
            player.UpdateFlying(0.5f);
            Assert.Equal(4f, player.m_flySlowSpeed);

            // No flying form: the game's own flight is left alone.
            flyer.Flies = false;
            Hold(KeyCode.S);
            // Setting 7 beforehand lets the assertion show the patch wrote nothing.
            player.m_flySlowSpeed = 7f;
            player.UpdateFlying(0.5f);
            Assert.Equal(7f, player.m_flySlowSpeed);
            Assert.False(DirectedFlightPatch.Reversing);
            Assert.False(player.AlwaysRotateCamera());
        }

        [Fact]
        public void AFlyerOnTheWaterLiftsOffInsteadOfSwimming()
        {
            Player player = LocalPlayer(null);
            var self = Traverse.Create(player);
            self.Field("m_onGround").SetValue(false);
            self.Field("m_swimming").SetValue(true);
            player.m_lookDir = Vector3.down;
            player.m_flySlowSpeed = 7f;

            // Without a registered flyer swimming leaves the fly speed alone.
            player.UpdateSwimming(0.5f);
            Assert.Equal(7f, player.m_flySlowSpeed);

            DirectedFlight.Register(flyer);
            player.UpdateSwimming(0.5f);
            // Once the flyer is registered it lifts off at LiftoffSpeed 6 and climbs almost
            // straight up, though the player looks down.
            Assert.Equal(6f, player.m_flySlowSpeed);
            Assert.True(player.m_moveDir.y > 0.9f);
        }

        /// <summary>
        /// Registers a bare effect under the given name so SEMan can add it by the stable hash of
        /// that name.
        /// </summary>
        private static void AddStatusEffect(string name)
        {
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = name;
            ObjectDB.instance.m_StatusEffects.Add(se);
        }

        [Fact]
        public void SkadiShrugsOffColdAndFreezingAsSheProgresses()
        {
            Player player = LocalPlayer("Skadi");
            new GameObject("plugin").AddComponent<SkadiRace>();
            AddStatusEffect("Cold");
            AddStatusEffect("Freezing");
            SEMan seman = player.GetSEMan();
            int cold = "Cold".GetStableHashCode();
            int freezing = "Freezing".GetStableHashCode();

            // At tier 1 Cold is refused outright while Freezing still takes hold.
            BossProgressionManager.DebugState = 1;
            seman.AddStatusEffect(cold, true);
            seman.AddStatusEffect(freezing, true);
            Assert.False(seman.HaveStatusEffect(cold));
            Assert.True(seman.HaveStatusEffect(freezing));

            // From state 4 a freezing place only makes her cold.
            BossProgressionManager.DebugState = 4;
            // At tier 4 an incoming Freezing is swapped for Cold.
            seman.AddStatusEffect(freezing, true);
            Assert.False(seman.HaveStatusEffect(freezing));
            Assert.True(seman.HaveStatusEffect(cold));

            // Meanwhile the cold stays until she is immune to freezing; from state 6 freezing does
            // not take hold at all.
            seman.RemoveStatusEffect(cold, true);
            Assert.True(seman.HaveStatusEffect(cold));
            BossProgressionManager.DebugState = 6;
            seman.RemoveStatusEffect(cold, true);
            seman.AddStatusEffect(freezing, true);
            Assert.False(seman.HaveStatusEffect(freezing));
            Assert.False(seman.HaveStatusEffect(cold));

            // Anyone else feels the cold.
            player.m_customData["Race"] = "Human";
            seman.AddStatusEffect(cold, true);
            Assert.True(seman.HaveStatusEffect(cold));
        }

        [Fact]
        public void HerEitrRegenDelayShortensByTheRulesMultiplier()
        {
            Player player = LocalPlayer("Skadi");
            new GameObject("plugin").AddComponent<SkadiRace>();
            // A food with 30 eitr gives the player an eitr pool to spend and regain.
            player.EatFood(RaceTests.ItemPrefab("Magecap", s =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                s.m_foodEitr = 30f;
                s.m_foodBurnTime = 600f;
            }).GetComponent<ItemDrop>().m_itemData);
            player.AddEitr(player.GetMaxEitr());
            BossProgressionManager.DebugState = 6;
            EngineHost.Step();

            // The rules' 1.5 runs the 1 s delay out in 2/3 s: not yet after 0.6 s, well before 1 s.
            player.UseEitr(10f);
            float used = player.GetEitr();
            // Thirty frames are 0.6 s, short of the 2/3 s delay; ten more reach 0.8 s, past it.
            EngineHost.Step(30);
            Assert.Equal(used, player.GetEitr());
            EngineHost.Step(10);
            Assert.True(player.GetEitr() > used);
        }

        [Fact]
        public void SkadisHitsCarryFrostByProgression()
        {
            Player player = LocalPlayer("Skadi");
            new GameObject("plugin").AddComponent<SkadiRace>();
            Character target = RaceTests.Monster("Troll", Vector3.zero);
            BossProgressionManager.DebugState = 3;

            var hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(player);
            // Only a hit whose attacker is Skadi gains the frost bonus.
            target.Damage(hit);

            float bonus = SkadiConfig.BonusFrostDamagePerState.Value * 3f;
            Assert.True(bonus > 0f);
            // The troll starts at 1000: one blunt point plus the tier-3 bonus of per-state bonus ×
            // 3.
            Assert.Equal(1000f - 1f - bonus, target.GetHealth(), 3);

            player.m_customData["Race"] = "Human";
            hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(player);
            target.Damage(hit);
            // As a Human only the plain point lands, so the total loss is 2 plus the earlier
            // bonus.
            Assert.Equal(1000f - 2f - bonus, target.GetHealth(), 3);
        }

        [Fact]
        public void GrowClawsIssuesTheRacesClawsForTheirTimeAndTheyStrikeAsSlash()
        {
            Player player = LocalPlayer("Fenrir");
            // The claws' state is static and outlives earlier worlds: start from a fresh run's.
            Traverse.Create(FenrirClaws.Instance).Field("registered").SetValue(false);
            Traverse.Create(typeof(RaceClaws_PlayerUpdate_Patch)).Field("next").SetValue(0f);
            Traverse.Create(typeof(SvermClaws)).Field("resolved").SetValue(null);
            Traverse.Create(typeof(SvermClaws)).Field("referenceRead").SetValue(false);
            RaceClawsConfig.DurationSeconds.Value = 10f;
            RaceTests.ItemPrefab("FistFenrirClaw", s => { });
            // This reference item's slash figures feed the claws' damage.
            RaceTests.ItemPrefab("FistBjornClaw", s => { s.m_damages.m_slash = 20f; s.m_damagesPerLevel.m_slash = 5f; });
            // Lets code waiting for vanilla prefabs run, as it would once the game has loaded
            // them.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            FenrirClaws.Instance.EnsureRegistered(); // as FenrirRace.CreateModAssets does
            BossProgressionManager.DebugState = 1;

            // The saved race counts when the ZDO still says Human.
            player.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", "Human");
            Assert.Same(FenrirClaws.Instance, RaceClawSet.For(player));

            // Pressing K and then releasing it over two frames gives one key press.
            Hold(KeyCode.K);
            Hold();
            ItemDrop.ItemData claws = FenrirClaws.Instance.Find(player.GetInventory());
            Assert.NotNull(claws);
            Assert.True(player.IsItemEquiped(claws));
            Assert.True(player.GetSEMan().HaveStatusEffect("SE_FenrirCursedClawsActive".GetStableHashCode()));

            // An unarmed hit becomes slash: 35 reference damage at 35% in state 1.
            Character target = RaceTests.Monster("Boar", Vector3.zero);
            var hit = new HitData { m_skill = Skills.SkillType.Unarmed };
            hit.m_damage.m_blunt = 5f;
            hit.SetAttacker(player);
            target.Damage(hit);
            // The 5 blunt is replaced: only 35 slash at 35 %, 12.25, comes off the 1000.
            Assert.Equal(1000f - 35f * 0.35f, target.GetHealth(), 3);

            // They retract when the time is up, and their buff goes with them.
            EngineHost.Step(520);
            Assert.Null(FenrirClaws.Instance.Find(player.GetInventory()));
            Assert.False(player.GetSEMan().HaveStatusEffect("SE_FenrirCursedClawsActive".GetStableHashCode()));

            // Other races grow none.
            player.m_customData["Race"] = "Skadi";
            // A Skadi has no claw set, so K grows nothing.
            Assert.Null(RaceClawSet.For(player));
            Hold(KeyCode.K);
            Hold();
            Assert.Null(FenrirClaws.Instance.Find(player.GetInventory()));
        }

        [Fact]
        public void ASeedWithNothingToRaiseIsRemovedWithoutFault()
        {
            LocalPlayer("Skadi");
            var seed = new GameObject("SkadiCrystalGolemSeed");
            seed.AddComponent<ZNetView>();
            seed.AddComponent<SkadiGolemSeed>();
            // One frame is enough for the seed to destroy itself; Unity's overloaded == reports a
            // destroyed object as null.
            EngineHost.Step();
            Assert.True(seed == null);

            // Without a ZNetScene there is nothing to raise from, and nothing to remove it with.
            var orphan = new GameObject("SkadiCrystalGolemSeed");
            orphan.AddComponent<ZNetView>();
            orphan.AddComponent<SkadiGolemSeed>();
            // With no ZNetScene the seed has nothing to raise from; the unchanged fault count
            // shows its update threw nothing.
            ZNetScene.instance = null;
            int faults = EngineHost.ExceptionCount;
            EngineHost.Step();
            Assert.Equal(faults, EngineHost.ExceptionCount);
        }

        [Fact]
        public void TheHeadFrameComesFromTheBindPoseElseTheLivePose()
        {
            Player player = LocalPlayer(null);
            SkinnedMeshRenderer body = player.GetComponent<VisEquipment>().m_bodyModel;
            Transform head = player.m_animator.GetBoneTransform(HumanBodyBones.Head);
            Matrix4x4[] poses = body.sharedMesh.bindposes;
            // Gives the head a bind pose of a 90° yaw while its live pose stays as it was.
            poses[Array.IndexOf(body.bones, head)] = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 90f, 0f), Vector3.one);
            body.sharedMesh.bindposes = poses;

            RigBindPose.MeasureHeadFrame(player, head, "Test", out Vector3 forward, out Vector3 up, out Vector3 right);
            // The yaw turns forward into right and right into back, and leaves up as it is.
            Assert.Equal(Vector3.right, forward);
            Assert.Equal(Vector3.up, up);
            Assert.Equal(Vector3.back, right);

            // A bone the rig does not list is read through its live rotation.
            Transform loose = new GameObject("Loose").transform;
            loose.SetParent(player.transform, false);
            loose.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The loose bone has no bind pose, so its live 90° pitch is read inverted: forward
            // becomes up, up becomes back, and right stays.
            RigBindPose.MeasureHeadFrame(player, loose, "Test", out forward, out up, out right);
            Assert.Equal(Vector3.up, forward);
            Assert.Equal(Vector3.back, up);
            Assert.Equal(Vector3.right, right);
        }

        [Fact]
        public void SkadiWearsHerFrostByProgressionAndFromState7HerAuraBitesNearbyEnemies()
        {
            Player player = LocalPlayer("Skadi");
            // CreateModAssets builds the race's status effects and aura, which the frost lookup
            // below needs.
            new GameObject("plugin").AddComponent<SkadiRace>().CreateModAssets();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Character near = RaceTests.Monster("Troll", new Vector3(2f, 0f, 0f));
            // Beyond a monster's view range, so it does not come at her.
            Character far = RaceTests.Monster("Troll", new Vector3(60f, 0f, 0f));
            // The frost modifier is read from the SE_Stats effect the race keeps on her.
            int stats = "SE_SkadiStats".GetStableHashCode();
            Func<HitData.DamageModifier> frost = () =>
                ((SE_Stats)player.GetSEMan().GetStatusEffect(stats)).m_mods.Single(m => m.m_type == HitData.DamageType.Frost).m_modifier;

            BossProgressionManager.DebugState = 1;
            EngineHost.Step(5);
            Assert.Equal(HitData.DamageModifier.Resistant, frost());
            // Waiting one aura interval plus five frames makes sure a tick has passed.
            EngineHost.Step((int)(SkadiConfig.AuraTickInterval.Value / EngineHost.FrameSeconds) + 5);
            // At tier 1 she resists frost but her aura does no damage.
            Assert.Equal(1000f, near.GetHealth());

            BossProgressionManager.DebugState = 7;
            EngineHost.Step((int)(SkadiConfig.AuraTickInterval.Value / EngineHost.FrameSeconds) + 5);
            Assert.Equal(HitData.DamageModifier.Immune, frost());
            // At tier 7 she is immune to frost and the aura hurts the troll 2 m away but not the
            // one 60 m away.
            Assert.True(near.GetHealth() < 1000f);
            Assert.Equal(1000f, far.GetHealth());
        }
    }
}

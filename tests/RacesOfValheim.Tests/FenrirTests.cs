/*
 * Drives the Fenrir race through key presses, a fixed time of day and forced progression tiers.
 * The tests cover which form each key gives, how long the Cultist lasts and its cooldown, and what
 * dawn and nightfall undo. They also cover the eyes' ready flag, how the curse changes carried
 * weapons' damage and armour, and how the pack trough takes meat, raises wolves, is upgraded, and
 * is limited to one per area. StartFenrir builds each world; Form and Ready read the player's ZDO,
 * where the race publishes its state.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    public class FenrirTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-fenrir-" + Guid.NewGuid().ToString("N"));
        private Player player;

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // The claws' state is static and would outlive this world (whose content is destroyed and whose clock
            // starts again): put it back as a fresh run has it, for the tests that grow claws.
            typeof(RaceClawSet).GetField("registered", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(FenrirClaws.Instance, false);
            typeof(RaceClaws_PlayerUpdate_Patch).GetField("next", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        }

        // A cursed Fenrir player, the Fenrir content registered as CreateAllModAssets does, and the race component
        // ticking.
        private void StartFenrir()
        {
            // The curse flag is put on the custom data before OnSpawned, so spawning applies
            // SE_FenrirCurse; the assertion makes sure of it before any test goes on.
            player = RaceWorld.Start(dir, "Fenrir");
            FenrirRace race = new GameObject("RacesOfValheim").AddComponent<FenrirRace>();
            race.CreateModAssets();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            player.m_customData["FenrirCurse_Active"] = "true";
            player.OnSpawned();
            Assert.True(Has("SE_FenrirCurse"));
        }

        /// <summary>
        /// Status effects are keyed by the stable hash of their name.
        /// </summary>
        private bool Has(string se) => player.GetSEMan().HaveStatusEffect(se.GetStableHashCode());

        /// <summary>
        /// An empty string means the player is in no form.
        /// </summary>
        private string Form => player.GetComponent<ZNetView>().GetZDO().GetString("RacesOfValheim_FenrirForm", "");

        private int Ready => player.GetComponent<ZNetView>().GetZDO().GetInt(FenrirVisuals.ReadyKey, 0);

        /// <summary>
        /// Fixes the time of day through the debug override, 0 for night and 0.5 for day; two steps
        /// let the race see the change.
        /// </summary>
        private static void Night(bool night)
        {
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = night ? 0f : 0.5f;
            EngineHost.Step(2);
        }

        // A key press, then the wake-up and the grow (about 2 s).
        private static void Press(KeyCode key)
        {
            EngineHost.PressKey(key);
            // One step with the key down, so the press is seen in that frame.
            EngineHost.Step();
            EngineHost.ReleaseKey(key);
            EngineHost.Step(100);
        }

        [Fact]
        public void EachShapeshiftKeyGivesItsFormByProgressionAndTheSameKeyReverts()
        {
            StartFenrir();
            // With no sun sickness, a revert in this test never holds off the next form.
            FenrirConfig.SunSicknessDuration.Value = 0f;

            // State 3: the wolf, by night only.
            BossProgressionManager.DebugState = 3;
            // By day at tier 3, G gives no form.
            Night(false);
            Press(KeyCode.G);
            Assert.Equal("", Form);
            Night(true);
            // At night but at tier 2 there is still no form, so the wolf needs both tier 3 and
            // night.
            BossProgressionManager.DebugState = 2;
            Press(KeyCode.G);
            Assert.Equal("", Form);
            BossProgressionManager.DebugState = 3;
            Press(KeyCode.G);
            Assert.Equal("Wolf", Form);
            Assert.True(Has("SE_WolfForm"));
            // The same key again reverts and removes the form's status effect.
            Press(KeyCode.G);
            Assert.Equal("", Form);
            Assert.False(Has("SE_WolfForm"));

            // State 5: G is the Ulv, by day too; H the Fenring, by night only.
            BossProgressionManager.DebugState = 5;
            Night(false);
            Press(KeyCode.G);
            Assert.Equal("Ulv", Form);
            // G reverts the Ulv; then H by day at tier 5 gives no Fenring, so Form stays empty.
            Press(KeyCode.G);
            Press(KeyCode.H);
            Assert.Equal("", Form);
            Night(true);
            Press(KeyCode.H);
            Assert.Equal("Fenring", Form);
            Assert.True(Has("SE_FenrirForm"));
            Press(KeyCode.H);
            Assert.Equal("", Form);
        }

        [Fact]
        public void TheCultistLastsAMinuteAndThenWaitsOutItsCooldownUntilStateEight()
        {
            StartFenrir();
            BossProgressionManager.DebugState = 6;
            Night(true);
            Press(KeyCode.J);
            Assert.Equal("Fenring_Cultist", Form);
            // At tier 6 the Cultist form's status effect lasts 60 s.
            Assert.Equal(60f, player.GetSEMan().GetStatusEffect("SE_CultistForm".GetStableHashCode()).m_ttl);

            // Ending the form starts a 600 s cooldown, and J does nothing while it runs.
            Press(KeyCode.J);
            Assert.Equal("", Form);
            Assert.Equal(600f, player.GetSEMan().GetStatusEffect("SE_CultistCooldown".GetStableHashCode()).m_ttl);
            Press(KeyCode.J);
            Assert.Equal("", Form);

            // At state 8 the Cultist is free: by day, with no time limit, while the cooldown still runs.
            BossProgressionManager.DebugState = 8;
            // J works by day even though the cooldown from before is still on, since little time
            // has passed.
            Night(false);
            Press(KeyCode.J);
            Assert.Equal("Fenring_Cultist", Form);
            Assert.Equal(0f, player.GetSEMan().GetStatusEffect("SE_CultistForm".GetStableHashCode()).m_ttl);
        }

        [Fact]
        public void TheCultistsFlamesGoWithTheFormWhenItEndsMidBreath()
        {
            StartFenrir();
            BossProgressionManager.DebugState = 6;
            Night(true);
            // Eating MushroomMagecap and filling eitr gives the Cultist eitr before the secondary
            // attack is held.
            player.EatFood(ObjectDB.instance.GetItemPrefab("MushroomMagecap").GetComponent<ItemDrop>().m_itemData);
            player.AddEitr(player.GetMaxEitr());
            Press(KeyCode.J);
            Assert.Equal("Fenring_Cultist", Form);

            // Mouse1 is held for 80 steps, after which the flames object sits under the player.
            EngineHost.PressKey(KeyCode.Mouse1);
            EngineHost.Step(80);
            Assert.NotNull(player.transform.Find("fx_fenring_flames(Clone)"));

            // J is pressed while Mouse1 is still down, so the form ends in the middle of the
            // breath, and the flames must go with it.
            Press(KeyCode.J);
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            EngineHost.Step();
            Assert.Equal("", Form);
            Assert.Null(player.transform.Find("fx_fenring_flames(Clone)"));
        }

        [Fact]
        public void DawnRevertsANightFormAndSunSicknessHoldsItOffNightStartEndsADayForm()
        {
            StartFenrir();
            BossProgressionManager.DebugState = 5;
            Night(true);
            Press(KeyCode.H);
            Assert.Equal("Fenring", Form);

            // Dawn forces the night form off within 30 steps and removes its effect.
            Night(false);
            EngineHost.Step(30);
            Assert.Equal("", Form);
            Assert.False(Has("SE_FenrirForm"));
            // Back at night, the sun sickness left by the dawn revert still blocks H.
            Night(true);
            Press(KeyCode.H);
            Assert.Equal("", Form);

            // A day form taken by day ends when night falls; the cooldowns are cleared then too.
            BossProgressionManager.DebugState = 7;
            Night(false);
            // At tier 7, H gives the Fenring by day as well.
            Press(KeyCode.H);
            Assert.Equal("Fenring", Form);
            // The cooldown is added by hand to show that nightfall clears it along with the day
            // form.
            player.GetSEMan().AddStatusEffect("SE_CultistCooldown".GetStableHashCode());
            Night(true);
            EngineHost.Step(30);
            Assert.Equal("", Form);
            Assert.False(Has("SE_FenrirForm"));
            Assert.False(Has("SE_CultistCooldown"));
        }

        [Fact]
        public void TheEyesAreToldWhetherAFormCanBeTaken()
        {
            StartFenrir();
            BossProgressionManager.DebugState = 2;
            Night(true);
            // At tier 2 at night no form can be taken, so the flag reads None.
            Assert.Equal((int)FenrirVisuals.ReadyState.None, Ready);

            BossProgressionManager.DebugState = 3;
            EngineHost.Step();
            // One step after tier 3 is set, the flag reads Form.
            Assert.Equal((int)FenrirVisuals.ReadyState.Form, Ready);

            BossProgressionManager.DebugState = 6;
            EngineHost.Step();
            Assert.Equal((int)FenrirVisuals.ReadyState.Cultist, Ready);
            // While the Cultist cooldown runs, only a plain form is ready, so the flag drops back
            // from Cultist to Form.
            player.GetSEMan().AddStatusEffect("SE_CultistCooldown".GetStableHashCode());
            EngineHost.Step();
            Assert.Equal((int)FenrirVisuals.ReadyState.Form, Ready);

            // By day the wolf of state 3 cannot be taken.
            BossProgressionManager.DebugState = 3;
            Night(false);
            // Night(false) already steps twice, which is enough for the flag to change.
            Assert.Equal((int)FenrirVisuals.ReadyState.None, Ready);
        }

        [Fact]
        public void InAFormTheAttackTriggerIsCountedForTheFormAndKeptFromThePlayer()
        {
            StartFenrir();
            BossProgressionManager.DebugState = 3;
            Night(true);
            // The attack trigger is counted only in a form; outside one the count stays the same.
            int before = FenrirForms.AttackEvents;
            player.OnAttackTrigger();
            Assert.Equal(before, FenrirForms.AttackEvents);

            Press(KeyCode.G);
            Assert.Equal("Wolf", Form);
            player.OnAttackTrigger();
            // In wolf form, each trigger adds one to the count.
            Assert.Equal(before + 1, FenrirForms.AttackEvents);
        }

        [Fact]
        public void TheCurseAddsDamageToCarriedItemsAndArmourByState()
        {
            StartFenrir();
            BossProgressionManager.DebugState = 4;
            var carried = new ItemDrop.ItemData();
            // Only an item in the player's inventory gets the bonus: at tier 4 its 10 slash
            // becomes 30, its fire (4) and blunt (0) are unchanged, and an item that isn't carried
            // keeps its 10.
            carried.m_shared.m_damages.m_slash = 10f;
            carried.m_shared.m_damages.m_fire = 4f;
            player.GetInventory().AddItem(carried);
            var elsewhere = new ItemDrop.ItemData();
            elsewhere.m_shared.m_damages.m_slash = 10f;
            float armour = player.GetBodyArmor();

            Assert.Equal(30f, carried.GetDamage().m_slash);
            Assert.Equal(4f, carried.GetDamage().m_fire);
            Assert.Equal(0f, carried.GetDamage().m_blunt);
            Assert.Equal(10f, elsewhere.GetDamage().m_slash);

            // Removing the curse takes the bonus away: slash is back to 10 and body armour is 12
            // below the value read while cursed.
            player.GetSEMan().RemoveStatusEffect("SE_FenrirCurse".GetStableHashCode());
            Assert.Equal(10f, carried.GetDamage().m_slash);
            Assert.Equal(armour - 12f, player.GetBodyArmor());
        }
        private Piece TroughPrefab => ZNetScene.instance.GetPrefab(FenrirMangiatoia.PieceName).GetComponent<Piece>();

        /// <summary>
        /// Places a trough at the given point and returns the trough behaviour nearest to that
        /// point.
        /// </summary>
        private FenrirMangiatoiaBehaviour PlaceTrough(Vector3 at)
        {
            Assert.True(player.PlacePiece(TroughPrefab, at, Quaternion.identity, false, false));
            return FenrirMangiatoiaBehaviour.NearestTo(at);
        }

        /// <summary>
        /// The trough's stored feed on its ZDO, 0 when unset.
        /// </summary>
        private float Feed(FenrirMangiatoiaBehaviour trough) => trough.GetComponent<ZNetView>().GetZDO().GetFloat("RoV_fenrirFeed", 0f);

        /// <summary>
        /// Counts the thralls of one kind that are bound to the trough's position.
        /// </summary>
        private int Pack(FenrirMangiatoiaBehaviour trough, string kind) =>
            RaisedThrall.BoundTo(trough.transform.position).FindAll(t => t.Kind == kind).Count;

        /// <summary>
        /// Counts by the item's shared name, as Inventory.CountItems matches, not by prefab name.
        /// </summary>
        private int Carried(string prefab) =>
            player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>
        /// Adds the items, then returns the last stack of that prefab, which is the stack handed to
        /// UseItem.
        /// </summary>
        private ItemDrop.ItemData Give(string prefab, int amount)
        {
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);
            return player.GetInventory().GetAllItems().FindLast(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        [Fact]
        public void ThePackTroughTakesOnlyTheMeatItHasRoomForAndRaisesAWolfFromIt()
        {
            StartFenrir();
            FenrirMangiatoiaBehaviour trough = PlaceTrough(new Vector3(3f, 0f, 0f));
            // UseItem feeds the held stack; Interact with an empty hand takes meat from the
            // inventory.
            Switch use = trough.m_switch;
            float value = FenrirMangiatoia.FeedValue("RawMeat");
            Assert.True(value > 0f);

            Assert.True(use.UseItem(player, Give("RawMeat", 5)));
            // All 5 pieces fit, so the feed is 5 × FeedValue("RawMeat") and none is left carried.
            Assert.Equal(5f * value, Feed(trough));
            Assert.Equal(0, Carried("RawMeat"));

            // With the hand empty the trough takes a stack of meat from the inventory, until it is full.
            Give("RawMeat", 400);
            int carried = Carried("RawMeat");
            // Interact is repeated while it returns true; the trough stops taking meat at 400
            // feed.
            while (use.Interact(player, false, false)) { }
            Assert.Equal(400f, Feed(trough));
            // With value v, the room left is 400 − 5v, and ceil((400 − 5v) / v) pieces are taken;
            // the last piece counts whole even if only part of it fits.
            Assert.Equal(carried - Mathf.CeilToInt((400f - 5f * value) / value), Carried("RawMeat"));
            int left = Carried("RawMeat");
            // A full trough refuses one more piece, which stays in the inventory.
            use.UseItem(player, Give("RawMeat", 1));
            Assert.Equal(left + 1, Carried("RawMeat"));

            // The first of the pack is a wolf, after two minutes, for 25 meat.
            EngineHost.Step(Mathf.CeilToInt(126f / 0.02f));
            Assert.Equal(1, Pack(trough, FenrirMangiatoia.KindWolf));
            // 400 − 25 = 375: raising the wolf took 25 feed.
            Assert.Equal(375f, Feed(trough));
        }

        [Fact]
        public void GreaterUlvsblodUpgradesTheTroughOnceFromStateSixWithYagluthsDropAndRaisesTheRostersCaps()
        {
            StartFenrir();
            // Registers the console command so that "fenrirpack" can grow the pack at once.
            CommandManager.Instance.AddConsoleCommand(new FenrirPackSpawnCommand());
            FenrirMangiatoiaBehaviour trough = PlaceTrough(new Vector3(3f, 0f, 0f));
            Switch use = trough.m_switch;
            ItemDrop.ItemData blood = Give(FenrirMangiatoia.GreaterUlvsblodName, 2);

            // The pack grows wolves first, then ulvs, to their caps.
            Assert.True(Terminal.RunLine("fenrirpack now 30"));
            // Before the upgrade the pack stops at 10 wolves and 6 ulvs, and no Fenrir is raised.
            Assert.Equal(10, Pack(trough, FenrirMangiatoia.KindWolf));
            Assert.Equal(6, Pack(trough, FenrirMangiatoia.KindUlv));
            Assert.Equal(0, Pack(trough, FenrirMangiatoia.KindFenrir));

            // At tier 5, even holding YagluthDrop, the blood does not upgrade the trough.
            BossProgressionManager.DebugState = 5;
            Give("YagluthDrop", 1);
            use.UseItem(player, blood);
            Assert.False(trough.IsUpgraded());
            // At tier 6 but with no YagluthDrop, the blood is refused and not spent: 2 are still
            // carried.
            BossProgressionManager.DebugState = 6;
            player.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab("YagluthDrop").GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1);
            use.UseItem(player, blood);
            Assert.False(trough.IsUpgraded());
            Assert.Equal(2, Carried(FenrirMangiatoia.GreaterUlvsblodName));

            // With two drops, the upgrade spends one blood and one drop; a second use on the
            // upgraded trough spends nothing more.
            Give("YagluthDrop", 2);
            Assert.True(use.UseItem(player, blood));
            Assert.True(trough.IsUpgraded());
            Assert.Equal(1, Carried(FenrirMangiatoia.GreaterUlvsblodName));
            Assert.Equal(1, Carried("YagluthDrop"));
            use.UseItem(player, blood);
            Assert.Equal(1, Carried(FenrirMangiatoia.GreaterUlvsblodName));

            Terminal.RunLine("fenrirpack now 30");
            // After the upgrade the caps rise to 15 wolves, 10 ulvs and 5 Fenrir.
            Assert.Equal(15, Pack(trough, FenrirMangiatoia.KindWolf));
            Assert.Equal(10, Pack(trough, FenrirMangiatoia.KindUlv));
            Assert.Equal(5, Pack(trough, FenrirMangiatoia.KindFenrir));
        }

        [Fact]
        public void ASecondTroughWithinItsAreaIsRefusedAndCostsNothing()
        {
            StartFenrir();
            // Materials for two troughs; each placement takes 10 Silver.
            Give(FenrirMangiatoia.UlvsblodName, 2);
            Give("Silver", 20);
            Give(FenrirMangiatoia.ModerDrop, 2);
            Give("FineWood", 40);

            Assert.True(player.TryPlacePiece(TroughPrefab));
            Assert.Equal(10, Carried("Silver"));
            // A point 800 away still falls inside the first trough's area, so the placement fails
            // and takes no silver.
            player.transform.position = new Vector3(800f, 0f, 0f);
            Assert.False(player.TryPlacePiece(TroughPrefab));
            Assert.Equal(10, Carried("Silver"));
            // Exactly one trough lies within 2000 of the origin.
            Assert.Equal(1, PieceDensityLimit.Count(FenrirMangiatoia.PieceName, Vector3.zero, 2000f));

            // At 1000 away the second trough is placed and takes the last 10 Silver.
            player.transform.position = new Vector3(1000f, 0f, 0f);
            Assert.True(player.TryPlacePiece(TroughPrefab));
            Assert.Equal(0, Carried("Silver"));
        }
    }
}

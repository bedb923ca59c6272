/*
 * Checks race powers whose effect depends on engine overlaps and casts, on the shared host start:
 * a Skeleton fire aura, a Dvergar runic ping, a bone ship's altar and crew, and the Aswid aura.
 * Each test becomes a race by tier, then places creatures, a ship or a hand-built ore vein along
 * world +z from the player. It runs frames and then reads health, eitr, child objects or ZDO
 * links. Nothing these tests spawn is removed afterwards.
 */
using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Jobs whose result passes through the engine's overlaps and casts, from the host start.
    [Collection("Host")]
    public class PhysicsHostTests
    {
        private readonly HostStart host;
        private readonly Player player = PluginHost.LocalPlayer;

        public PhysicsHostTests(HostStart host) => this.host = host;

        private string Run(string line) => host.Run(line);

        private void Become(string race, int tier) => host.Become(race, tier);

        /// <summary>
        /// Offsets along world +z, not the player's facing, so a negative metresAhead puts the
        /// prefab behind on that axis; e.g. -2 with the player at (0, 0, 0) gives (0, 0, -2).
        /// </summary>
        private GameObject Spawn(string prefab, float metresAhead) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), player.transform.position + Vector3.forward * metresAhead, Quaternion.identity);

        [Fact]
        public void SkeletonFireAuraKillsTheCreatureInItAndSparesOneTwentyMetresOff()
        {
            Become("Skeleton", 5);
            Character near = Spawn("Greydwarf", 2f).GetComponent<Character>();
            Character far = Spawn("Greydwarf", 20f).GetComponent<Character>();
            Run("frames 60");
            // The near creature may no longer exist, so null is accepted alongside IsDead.
            Assert.True(near == null || near.IsDead());
            // The 20 m creature must keep exactly its full health, so no damage at all reached it.
            Assert.Equal(far.GetMaxHealth(), far.GetHealth());
        }

        [Fact]
        public void ADvergarWhoAteAnEitrFoodRunicPingsAPlacedOreVein()
        {
            Become("Dvergar", 6);
            // The cost is the config entry's DefaultValue, not its current Value, so a changed
            // config file does not move this expectation.
            float cost = (float)DvergarConfigManagement.RunicPingEitrCost.DefaultValue;
            // Same steps as the Kall test: clear food, eat a Magecap, run 1000 frames, after which
            // the eitr must cover the ping's cost.
            player.ClearFood();
            player.UseItem(player.GetInventory(), player.GetInventory().AddItem("MushroomMagecap", 1, 1, 0, 0L, ""), true);
            Run("frames 1000");
            float eitr = player.GetEitr();
            Assert.True(eitr >= cost, "eitr from the food: " + eitr);
            // The vein is built by hand: a rock4_copper object with MineRock5 and a child carrying
            // a BoxCollider, giving the ping a collider to find, 15 m along world +z.
            var vein = new GameObject("rock4_copper", typeof(MineRock5));
            new GameObject("area", typeof(BoxCollider)).transform.SetParent(vein.transform, false);
            vein.transform.position = player.transform.position + Vector3.forward * 15f;
            // The key's printed output must not carry the eitr refusal.
            Assert.DoesNotContain("Not enough eitr", Run("key G"));
            // Precision 1 rounds both values to one decimal place; e.g. 60 before with a cost of
            // 20 passes for 39.96 or 40.04 after.
            Assert.Equal(eitr - cost, player.GetEitr(), 1);
            // The ping leaves a child named DvergarRunicMark on the vein.
            Assert.NotNull(vein.transform.Find("DvergarRunicMark"));
        }

        [Fact]
        public void BoneShipGetsItsAltarAndABoughtCrewMemberComesAshore()
        {
            Become("Skeleton", 1);
            GameObject ship = Spawn("BoneKarve", 6f);
            Run("frames 10");
            Switch altar = ship.GetComponent<BoneShipFittings>().Altar;
            // The altar is read after ten frames and must exist by then.
            Assert.NotNull(altar);
            // UseItem must accept a stack of 20 BoneFragments and return true.
            Assert.True(altar.UseItem(player, player.GetInventory().AddItem("BoneFragments", 20, 1, 0, 0L, "")));
            // Bought places are filled aboard after 20 s; at anchor the crew then comes ashore.
            Run("frames 1100");
            ZDOID uid = ship.GetComponent<ZNetView>().GetZDO().m_uid;
            // A crew member is recognised by its own ZDO holding this ship's id under
            // BoneShipRoster.KeyShip.
            Assert.Contains(Character.GetAllCharacters(), c => c.GetComponent<ZNetView>().GetZDO().GetZDOID(BoneShipRoster.KeyShip) == uid);
        }

        [Fact]
        public void AswidAuraFinishesAWeakCreatureAndSpillsItsBlood()
        {
            Become("Aswid", 1);
            Character weak = Spawn("Greyling", 1f).GetComponent<Character>();
            // Health is set to 1 so the aura's drain alone can finish the Greyling within the 30
            // frames.
            weak.SetHealth(1f);
            // The printed output of those frames is kept to check that no Aswid error was logged.
            string printed = Run("frames 30");
            Assert.True(weak == null || weak.IsDead());
            Assert.DoesNotContain("[Aswid] Error", printed);
            // The blood spill is checked by finding an object named vfx_BloodHit(Clone).
            Assert.NotNull(GameObject.Find("vfx_BloodHit(Clone)"));
        }

        [Fact]
        public void AswidAuraDrainsACreatureWithTwoCollidersOnlyOnceATick()
        {
            Become("Aswid", 1);
            Character one = Spawn("Greydwarf", 2f).GetComponent<Character>();
            // One Greydwarf 2 m ahead and one 2 m behind along world z, both expected inside the
            // aura.
            Character two = Spawn("Greydwarf", -2f).GetComponent<Character>();
            // The extra capsule on the character layer gives the second Greydwarf two colliders an
            // overlap can return; SetParent with false keeps it at its parent's origin.
            var head = new GameObject("head", typeof(CapsuleCollider)) { layer = LayerMask.NameToLayer("character") };
            head.transform.SetParent(two.transform, false);
            Run("frames 30");
            Assert.True(one.GetHealth() < one.GetMaxHealth());
            // Equal health shows the second creature was drained once per tick, not once per
            // collider: with a drain d over n ticks both lose n×d, where counting each collider
            // would take 2n×d from it.
            Assert.Equal(one.GetHealth(), two.GetHealth());
        }
    }
}

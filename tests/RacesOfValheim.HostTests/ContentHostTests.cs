/*
 * Exercises race jobs that depend on the game's prefabs and item data. One check runs in a
 * separate host process and reads its log for registered prefabs. The others run on the shared
 * host start: a Trol's punch, Sverm armour by tier, the Aswid blood refinery and the Trenta
 * composter. Those tests become a race through host.Become, spawn prefabs ahead of the player with
 * Spawn and feed them stacks made by Give. They then run frames and read the result from the
 * player, its ZDO, or a drop found by DroppedAt.
 */
using System.Linq;
using RacesOfValheim.Host;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Jobs that rest on data of the game's placeholder content, from the host start.
    [Collection("Host")]
    public class ContentHostTests
    {
        private readonly HostStart host;
        private readonly Player player = PluginHost.LocalPlayer;

        public ContentHostTests(HostStart host) => this.host = host;

        private string Run(string line) => host.Run(line);

        private void Become(string race, int tier) => host.Become(race, tier);

        /// <summary>
        /// Adds a stack of amount to the player's inventory and returns it, so it can be handed
        /// straight to UseItem.
        /// </summary>
        private ItemDrop.ItemData Give(string item, int amount) => player.GetInventory().AddItem(item, amount, 1, 0, 0L, "");

        /// <summary>
        /// Along the player's facing, unlike the Spawn in PhysicsHostTests, which uses world
        /// forward.
        /// </summary>
        private GameObject Spawn(string prefab, float metresAhead) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), player.transform.position + player.transform.forward * metresAhead, Quaternion.identity);

        /// <summary>
        /// Name prefix rather than equality, so a name with anything after the item's still
        /// matches; the 0.01 m bound ties the drop to the given point, and null comes back when
        /// none lies there.
        /// </summary>
        private static ItemDrop DroppedAt(string item, Vector3 at) =>
            UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => d.name.StartsWith(item) && Vector3.Distance(d.transform.position, at) < 0.01f);

        // The zap and the prism projectile are registered only once copied from their sources: the host's whole log
        // (its own start, in a process of its own) lists them and warns of no Alfar fallback.
        [Fact]
        public void TheAlfarDroneGetsItsZapAndTheTowerItsPrismProjectileWithoutAFallback()
        {
            string printed = HostStart.RunHostProgram("listprefabs AlfarDroneZap\nlistprefabs AlfarPrismProjectile\n");
            Assert.Contains("[console]   AlfarDroneZap", printed);
            Assert.Contains("[console]   AlfarPrismProjectile", printed);
            Assert.DoesNotContain("[Warning:Jotunn] [Alfar]", printed);
        }

        [Fact]
        public void ATrolInTrueFormSwingsWithTheTrollsPunch()
        {
            Become("Trol", 5);
            Run("key H");
            Run("frames 100");
            Character target = Spawn("Greydwarf", 2f).GetComponent<Character>();
            Run("key Mouse0");
            Run("frames 100");
            // Only the start of the ZDO value under AttackTriggerKey is checked, so whatever
            // follows punch# may vary; the health check then shows the swing landed.
            Assert.StartsWith("punch#", player.GetComponent<ZNetView>().GetZDO().GetString(TrolTrueFormModel.AttackTriggerKey, ""));
            Assert.True(target.GetHealth() < target.GetMaxHealth());
        }

        [Fact]
        public void SvermCarapaceArmourGrowsWithTheTier()
        {
            Become("Sverm", 1);
            // Armour at tier 1 is the baseline; becoming Sverm again at tier 6 on the same player
            // must give strictly more.
            float leather = player.GetBodyArmor();
            Become("Sverm", 6);
            Assert.True(player.GetBodyArmor() > leather);
        }

        [Fact]
        public void AFedBloodRefineryDropsBloodEssenceAtItsOutput()
        {
            Become("Aswid", 1);
            var refinery = Spawn("AswidBloodRefinery", 3f).GetComponent<BloodRefineryBehaviour>();
            // Each item is added and used one at a time: three RawMeat into the meat switch, then
            // two BoneFragments into the bone switch.
            for (int i = 0; i < 3; i++) refinery.m_addMeatSwitch.UseItem(player, Give("RawMeat", 1));
            for (int i = 0; i < 2; i++) refinery.m_addBoneSwitch.UseItem(player, Give("BoneFragments", 1));
            Run("frames 1100");
            // DroppedAt gives null unless a BloodEssence drop lies within 0.01 m of the output
            // point after the 1100 frames.
            Assert.NotNull(DroppedAt("BloodEssence", refinery.m_outputPoint.position));
        }

        [Fact]
        public void AReadyComposterDropsItsFertilizerWhenUsed()
        {
            Become("Trenta", 1);
            var composter = Spawn("TrentaComposter", 3f).GetComponent<ComposterBehaviour>();
            // The compost time is cut to 1 s before feeding, so it has only to finish within the
            // 60 frames that follow.
            composter.m_compostSeconds = 1f;
            // Meat goes in one piece at a time while the state is Filling; the cap of 60 ends the
            // loop even if it never leaves Filling.
            for (int i = 0; i < 60 && composter.GetState() == ComposterBehaviour.State.Filling; i++)
                composter.m_switch.UseItem(player, Give("RawMeat", 1));
            Run("frames 60");
            composter.m_switch.Interact(player, false, false);
            // If no Fertilizer drop lies at the output point, DroppedAt gives null and reading its
            // stack throws, which also fails the test; otherwise the stack must equal m_yield.
            Assert.Equal(composter.m_yield, DroppedAt("Fertilizer", composter.m_outputPoint.position).m_itemData.m_stack);
        }
    }
}

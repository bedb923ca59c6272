using HarmonyLib;
using RacesOfValheim.Host;
using Xunit;

namespace RacesOfValheim.Tests
{
    // The Furling's patches as the host starts the plugin with the config file the user changed (HostStart).
    [Collection("Host")]
    public class FurlingHostTests
    {
        private readonly HostStart host;

        public FurlingHostTests(HostStart host) => this.host = host;

        [Fact]
        public void AFurlingRunsAndHushesByTheConfigFile()
        {
            Player player = PluginHost.LocalPlayer;
            host.Become("Furling", 2);
            Assert.Equal("Furling", player.m_customData["Race"]);

            Assert.Equal(1.5f, player.GetRunSpeedFactor(), 3);
            player.AddNoise(20f);
            Assert.Equal(0f, Traverse.Create(player).Field<float>("m_lastNoise").Value);
        }

        [Fact]
        public void AFurlingsCraftThatMakesNothingGivesNoExtraBatch()
        {
            Player player = PluginHost.LocalPlayer;
            host.Become("Furling", 4);
            var recipe = UnityEngine.ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = ObjectDB.instance.GetItemPrefab("MeadHealthMinor").GetComponent<ItemDrop>();
            int before = player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name);

            // The stand-in's crafting step makes nothing, as the game's does when materials or room are missing.
            Traverse gui = Traverse.Create(InventoryGui.instance);
            gui.Field("m_craftRecipe").SetValue(recipe);
            gui.Method("DoCrafting", player).GetValue();
            gui.Field("m_craftRecipe").SetValue(null);
            Assert.Equal(before, player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name));
        }
    }
}

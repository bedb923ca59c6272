// Stand-in for the Jotunn mod library: CustomRecipe (a crafting recipe a mod adds).
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomRecipe
    {
        public Recipe Recipe { get; }

        public RecipeConfig Config { get; }

        public BepInPlugin SourceMod { get; }

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig;
            // Unlike Jotunn, whose constructor builds the recipe from the config at once, this
            // stub leaves the recipe empty until Resolve fills it.
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + recipeConfig?.Item;
            SourceMod = ModSource.FromCaller();
        }

        // Fills the recipe from its config once the items and stations can be looked up.
        internal bool Resolve()
        {
            if (Config == null)
            {
                return false;
            }
            GameObject itemPrefab = PrefabManager.Instance.GetPrefab(Config.Item);
            ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                Logger.LogWarning("Recipe item '" + Config.Item + "' not found.");
                return false;
            }
            Recipe.m_item = item;
            Recipe.m_amount = Config.Amount;
            Recipe.m_enabled = true;
            Recipe.m_minStationLevel = Config.MinStationLevel;
            Recipe.m_craftingStation = PieceManager.FindCraftingStation(Config.CraftingStation);
            Recipe.m_resources = RequirementConfig.GetRequirements(Config.Requirements);
            return true;
        }
    }
}

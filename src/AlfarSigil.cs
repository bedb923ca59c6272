/*
 * Registers the sigil item with Jotunn by cloning the BronzeNails prefab, renaming it through
 * localization tokens, tinting it and adding a one-nail Forge recipe. If the clone fails a warning
 * is logged; if the clone lacks item data nothing is registered and nothing is logged.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // The Alfr's sigil: a clone of Bronze Nails tinted verdigris, crafted
    // at the Forge from a single Bronze Nail.
    public static class AlfarSigil
    {
        public const string PrefabName = "AlfarSigil";
        public const string DisplayName = "$rov_item_alfar_sigil_name";

        public static void Register()
        {
            GameObject clone = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, "BronzeNails");
            if (clone == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] Could not clone BronzeNails: no verdigris seal.");
                return;
            }

            ItemDrop drop = clone.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = DisplayName;
            shared.m_description = "$rov_item_alfar_sigil_desc";

            AlfarConstructs.Tint(clone, new Color(0.36f, 0.68f, 0.58f, 1f));

            // fixReference false because the clone is a real game prefab, not one built from
            // Jotunn mock references.
            ItemManager.Instance.AddItem(new CustomItem(clone, fixReference: false));
            // One sigil from one Bronze Nails at a level 1 Forge; the nail amount does not rise
            // with item quality (per-level 0).
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Item = PrefabName,
                Amount = 1,
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("BronzeNails", 1, 0, true)
                }
            }));
        }
    }
}

/*
 * Binds the configuration for Trol's Hammer and registers the hammer item with its workbench
 * recipe. The item is a renamed clone of the vanilla hammer. ActiveFactor turns the config into
 * the scale factor to use, and returns 1 whenever scaling is switched off or has not been bound,
 * so Bind must run before any other factor can come back.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;


namespace RacesOfValheim
{
    public static class TrolsHammerConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> ScaleFactor;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Trols Hammer", "Enabled", true,
                new ConfigDescription(
                    "Whether pieces placed with Trol's Hammer come out enlarged. "
                    + "Switching this off leaves every piece already built at the size it was built at; "
                    + "only new placements are affected."));

            ScaleFactor = config.Bind("Trols Hammer", "Scale factor", 1.2f,
                new ConfigDescription(
                    "How much bigger than the vanilla piece. 1.2 is the +20% the hammer exists for. "
                    + "Cost and drop never change - this is size only.",
                    new AcceptableValueRange<float>(1.0f, 3.0f)));
        }

        /// <summary>
        /// Returns 1 before Bind has run, when scaling is disabled, or when the factor is not above
        /// 0.01; the negated comparison also sends NaN to 1. Otherwise it returns the configured
        /// value, which the acceptable range keeps between 1 and 3.
        /// </summary>
        public static float ActiveFactor()
        {
            if (Enabled == null || ScaleFactor == null)
            {
                return 1f;
            }

            if (!Enabled.Value)
            {
                return 1f;
            }

            if (!(ScaleFactor.Value > 0.01f))
            {
                return 1f;
            }

            return ScaleFactor.Value;
        }
    }

    public static class TrolsHammerItem
    {
        public const string PrefabName = "TrolsHammer";
        public const string DisplayName = "$rov_item_trolshammer_name";

        private const string SourcePrefab = "Hammer";
        private const string Label = "TrolsHammer";

        private const string CoreWood = "RoundLog";
        private const string FineWood = "FineWood";

        public static void Register()
        {
            // Cloning carries over the vanilla hammer's item data, so only the name and
            // description are replaced below.
            GameObject hammer = PrefabManager.Instance.CreateClonedPrefab(PrefabName, SourcePrefab);
            if (hammer == null)
            {
                Jotunn.Logger.LogWarning($"[{Label}] Could not clone {SourcePrefab}; {DisplayName} not registered.");
                return;
            }

            ItemDrop drop = hammer.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Jotunn.Logger.LogWarning($"[{Label}] {SourcePrefab} clone has no usable ItemDrop; {DisplayName} not registered.");
                return;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = DisplayName;
            shared.m_description = "$rov_item_trolshammer_desc";

            // Registration continues even without a piece table; only the warning marks that case.
            if (shared.m_buildPieces == null)
            {
                Jotunn.Logger.LogWarning($"[{Label}] The {SourcePrefab} clone carries no build piece table; {DisplayName} will open an empty build menu.");
            }

            ItemManager.Instance.AddItem(new CustomItem(hammer, false));

            // Costs 1 RoundLog and 2 FineWood at a level 1 workbench, with no extra cost per
            // upgrade level. The true flag marks the materials as recoverable.
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Item = PrefabName,
                Amount = 1,
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig(CoreWood, 1, 0, true),
                    new RequirementConfig(FineWood, 2, 0, true)
                }
            }));

            Jotunn.Logger.LogInfo($"[{Label}] {DisplayName} registered on the vanilla hammer's piece table.");
        }

        /// <summary>
        /// Identifies the hammer by its drop prefab name when one is set, and only otherwise by the
        /// shared name token. A null item is never the hammer.
        /// </summary>
        public static bool IsTrolsHammer(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name == PrefabName;
            }

            return item.m_shared != null && item.m_shared.m_name == DisplayName;
        }
    }
}

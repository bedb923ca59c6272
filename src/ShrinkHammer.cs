/*
 * Adds a Shrink Hammer cloned from the vanilla Hammer, a bound scale-factor setting that placement
 * code reads, and an extra build-hint row. ShrinkHammerConfig.Bind must run before ActiveFactor
 * returns anything but 1. Register clones the prefab, renames it, swaps the icon when one loads,
 * and adds a workbench recipe; IsShrinkHammer later recognises the item. The KeyHints postfix
 * copies the rotate hint row once, then shows or hides it on each update depending on whether
 * BuildScale.EntryFor returns an entry for the right-hand item.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace RacesOfValheim
{
    // Adds an "Alt: Size" row to the build hints: a copy of the rotate row, placed right after it.
    // The row shows while the held item has a build scale entry. Without a rotate row the hint
    // is skipped.
    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    public static class BuildScaleKeyHintPatch
    {
        /// <summary>
        /// The copied hint row, built on the first successful attempt and reused after that.
        /// </summary>
        private static GameObject s_row;
        /// <summary>
        /// Set when no rotate row was found, so the search and its warning happen only once rather
        /// than on every hint update.
        /// </summary>
        private static bool s_failed;

        private static void Postfix(KeyHints __instance)
        {
            // The row is built lazily, on the first update that reaches here. A destroyed row
            // compares equal to null in Unity, so it is rebuilt as long as no earlier attempt
            // failed.
            if (s_row == null && !s_failed) s_row = MakeRow(__instance);
            if (s_row == null) return;
            Player p = Player.m_localPlayer;
            bool show = p != null && BuildScale.EntryFor(p.RightItem) != null;
            // Calls SetActive only when the state changes, not on every update.
            if (s_row.activeSelf != show) s_row.SetActive(show);
        }

        private static GameObject MakeRow(KeyHints hints)
        {
            // The depth-first search returns the first child named "rotate" at any depth, in child
            // order.
            Transform rotate = hints.m_buildHints != null
                ? FindDeep(hints.m_buildHints.transform, "rotate") : null;
            TMPro.TMP_Text label = rotate != null
                ? rotate.Find("Text")?.GetComponent<TMPro.TMP_Text>() : null;
            if (label == null)
            {
                s_failed = true;
                Jotunn.Logger.LogWarning("[BuildScale] No rotate row in the build hints; the "
                    + "Alt: Size hint is not shown.");
                return null;
            }
            // The clone keeps the rotate row's layout and key icon, and stays under the same
            // parent with local placement.
            GameObject row = UnityEngine.Object.Instantiate(
                rotate.gameObject, rotate.parent, false);
            row.name = "RoV_scale";
            // The index of the rotate row plus one puts the copy directly after it in the parent's
            // child order.
            row.transform.SetSiblingIndex(rotate.GetSiblingIndex() + 1);
            // The copy has a "Text" child, because its source had one when the label was checked
            // above.
            row.transform.Find("Text").GetComponent<TMPro.TMP_Text>().text = ModText.Get("rov_hint_build_scale");
            return row;
        }

        private static Transform FindDeep(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform hit = FindDeep(child, name);
                if (hit != null) return hit;
            }
            return null;
        }
    }

    // The one shared setting, the scale factor. 1 is vanilla size, lower builds smaller pieces.
    public static class ShrinkHammerConfig
    {
        public static BepInEx.Configuration.ConfigEntry<float> ScaleFactor;

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            // BepInEx clamps values to the range 0.25 to 1. The default of 1 builds pieces at
            // vanilla size.
            ScaleFactor = config.Bind("Shrink Hammer", "Scale factor", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "The size of the pieces the Shrink Hammer builds, against the vanilla piece: "
                    + "1 is vanilla size, 0.25 a quarter. Hold Alt and scroll in build mode to "
                    + "change it in steps of 0.05. Cost and drop never change. A ship keeps its "
                    + "physics at any size.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.25f, 1f)));
        }

        // The factor the hammer builds at. Missing or too small reads as vanilla.
        public static float ActiveFactor()
        {
            // Before Bind runs, the entry is null and the hammer builds at vanilla size.
            if ((object)ScaleFactor == null) return 1f;
            // A value of 0 reads as 1, while 0.5 is returned as 0.5.
            return ScaleFactor.Value > 0.01f ? ScaleFactor.Value : 1f;
        }
    }

    // The Shrink Hammer is a clone of the vanilla Hammer with its own name, description, icon
    // and recipe; it keeps the hammer's piece table.
    public static class ShrinkHammerItem
    {
        public const string PrefabName = "ShrinkHammer";
        public const string DisplayName = "$rov_item_shrinkhammer_name"; // what the crafting menu shows
        private const string SourcePrefab = "Hammer";
        private const string Label = "ShrinkHammer";

        public static void Register()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, SourcePrefab);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // If the clone or its item data is missing, the method returns before anything is
            // added.
            if (drop == null || (object)drop.m_itemData == null || (object)drop.m_itemData.m_shared == null)
            {
                Jotunn.Logger.LogWarning("[ShrinkHammer] Could not clone Hammer; " + DisplayName + " not registered.");
                return;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = DisplayName;
            shared.m_description = "$rov_item_shrinkhammer_desc";
            Sprite icon = HammerIcon.Load("ShrinkHammer_icon.png");
            // If the icon file does not load, the clone keeps the Hammer's icon.
            if (icon != null) shared.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(new CustomItem(prefab, false));
            // The recipe costs 2 FineWood and 2 Resin at a level-1 workbench. The last two
            // arguments of each requirement add nothing per level and mark the item as
            // recoverable.
            ItemManager.Instance.AddRecipe(new Jotunn.Entities.CustomRecipe(new Jotunn.Configs.RecipeConfig
            {
                Item = PrefabName,
                Amount = 1,
                CraftingStation = Jotunn.Configs.CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig("FineWood", 2, 0, true),
                    new Jotunn.Configs.RequirementConfig("Resin", 2, 0, true)
                }
            }));
            Jotunn.Logger.LogInfo("[ShrinkHammer] " + DisplayName + " registered on the vanilla hammer's piece table.");
        }

        // True when the item is the Shrink Hammer, for placement and description handling.
        public static bool IsShrinkHammer(ItemDrop.ItemData item)
        {
            if ((object)item == null) return false;
            // Check drop prefab first.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == PrefabName;
            // Fallback: compare m_shared.m_name with the localization token.
            return (object)item.m_shared != null && item.m_shared.m_name == DisplayName;
        }
    }

    /// <summary>
    /// Turns an icon texture into a sprite that covers the whole image, pivoted at its centre, or
    /// returns null when the texture does not load.
    /// </summary>
    internal static class HammerIcon
    {
        public static Sprite Load(string resource)
        {
            Texture2D tex = PieceLook.LoadTexture(resource, false);
            return tex == null ? null
                : Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}

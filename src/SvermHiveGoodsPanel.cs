/*
 * Harmony postfixes hook the shop window's StoreGui. Awake clones the trader's list container once
 * into a hidden, emptied copy; each FillList redraws the shelf into that copy when the open trader
 * belongs to a hive; Hide destroys the rows and hides the copy. The container and the rows are
 * static and shared by all three hooks. A row click buys and then calls FillList again, and that
 * call reaches Refresh through the same postfix.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(StoreGui), "Awake")]
    public static class SvermHiveGoodsSetupPatch
    {
        public static void Postfix(StoreGui __instance)
        {
            SvermHiveGoodsPanel.Create(__instance);
        }
    }

    [HarmonyPatch(typeof(StoreGui), "FillList")]
    public static class SvermHiveGoodsFillPatch
    {
        public static void Postfix(StoreGui __instance)
        {
            SvermHiveGoodsPanel.Refresh(__instance);
        }
    }

    [HarmonyPatch(typeof(StoreGui), "Hide")]
    public static class SvermHiveGoodsHidePatch
    {
        public static void Postfix()
        {
            SvermHiveGoodsPanel.Clear();
        }
    }

    /// <summary>
    /// Draws a hive's shelf of goods into the same trader window the shop
    /// uses; built once, filled when the list fills, cleared when the window
    /// closes.
    /// </summary>
    public static class SvermHiveGoodsPanel
    {
        /// <summary>
        /// A destroyed container compares equal to null under Unity's overloaded ==, so a new
        /// StoreGui gets a fresh one from Create.
        /// </summary>
        private static RectTransform _root;
        private static readonly List<GameObject> _rows = new List<GameObject>();

        public static void Create(StoreGui gui)
        {
            if (gui == null || gui.m_listRoot == null)
            {
                Jotunn.Logger.LogWarning("[Sverm] StoreGui has no m_listRoot; the market's shelf cannot be built.");
                return;
            }
            // Builds only once per container, even if Awake runs again.
            if (_root != null) return;

            // The clone keeps the list's layout and parent. Its children are the trader's rows and
            // are destroyed.
            var box = UnityEngine.Object.Instantiate(gui.m_listRoot.gameObject, gui.m_listRoot.parent);
            box.name = "SvermHiveGoodsList";
            _root = box.GetComponent<RectTransform>();
            _root.anchoredPosition = gui.m_listRoot.anchoredPosition;
            foreach (Transform child in _root) UnityEngine.Object.Destroy(child.gameObject);
            _root.gameObject.SetActive(false);
        }

        public static void Clear()
        {
            foreach (var row in _rows)
                if (row != null) UnityEngine.Object.Destroy(row);
            _rows.Clear();
            if (_root != null) _root.gameObject.SetActive(false);
        }

        public static void Refresh(StoreGui gui)
        {
            // Clears first so rows never stack. When the window belongs to another trader, the
            // method stops here and leaves the container hidden.
            Clear();
            SvermHiveBehaviour hive = SvermHiveStore.ActiveHive(gui);
            if (hive == null) return;
            if (_root == null)
            {
                Jotunn.Logger.LogWarning("[Sverm] The market's shelf was never built (did the patch on StoreGui.Awake fail?), so nothing can be drawn into it.");
                return;
            }
            _root.gameObject.SetActive(true);

            int index = 0;
            foreach (SvermHiveGoods.Good good in SvermHiveGoods.Shelf)
                BuildRow(gui, hive, good, index++);

            // Reads the private m_itemlistBaseSize by reflection. The height is the larger of that
            // size and rows × spacing: 10 rows at spacing 64 give 640.
            float baseSize = Traverse.Create(gui).Field("m_itemlistBaseSize").GetValue<float>();
            _root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, index * gui.m_itemSpacing));
        }

        private static void BuildRow(StoreGui gui, SvermHiveBehaviour hive, SvermHiveGoods.Good good, int rowIndex)
        {
            GameObject row = UnityEngine.Object.Instantiate(gui.m_listElement, _root);
            row.SetActive(true);
            RectTransform rt = (RectTransform)row.transform;
            // Centres the row across the width, and the same margin is used as the top inset. With
            // a width of 500 and a row of 400, x is 50 and row i sits at y = -i × spacing - 50.
            float x = (_root.rect.width - rt.rect.width) / 2f;
            rt.anchoredPosition = new Vector2(x, rowIndex * -gui.m_itemSpacing - x);

            // Greyed when it will not buy right now, with the reason in the tooltip.
            string refusal = SvermHiveGoods.RefusalFor(good, hive);
            bool enabled = refusal == null;

            // An icon that cannot be borrowed falls back to Honey.
            Sprite sprite = SvermHive.BorrowIcon(good.Icon) ?? SvermHive.BorrowIcon("Honey");
            Image icon = row.transform.Find("icon").GetComponent<Image>();
            if (sprite != null) icon.sprite = sprite;
            icon.color = enabled ? Color.white : Color.grey;

            TMP_Text name = row.transform.Find("name").GetComponent<TMP_Text>();
            name.text = good.Name;
            name.color = enabled ? Color.white : Color.grey;

            // The price label is searched for at any depth and may be missing.
            TMP_Text price = FindDescendant<TMP_Text>(row.transform, "price");
            if (price != null)
            {
                price.text = good.Price.ToString("0");
                price.color = enabled ? Color.white : Color.grey;
            }

            UITooltip tip = row.GetComponent<UITooltip>();
            if (tip != null)
            {
                // A refused row puts its reason above the description.
                string description = enabled ? good.Description : refusal + "\n\n" + good.Description;
                tip.Set(good.Name, description, gui.m_tooltipAnchor, default(Vector2));
            }

            Button button = row.GetComponent<Button>();
            button.interactable = enabled;
            button.onClick.AddListener(() =>
            {
                SvermHiveGoods.Buy(good, hive, Player.m_localPlayer);
                // The buy changed what is offered, so the window is rebuilt
                // the same way it builds at open.
                Traverse.Create(gui).Method("FillList").GetValue();
            });

            _rows.Add(row);
        }

        /// <summary>
        /// Searches inactive children too and returns the first component whose object has the
        /// given name, or null.
        /// </summary>
        private static T FindDescendant<T>(Transform root, string childName) where T : Component
        {
            foreach (T component in root.GetComponentsInChildren<T>(true))
                if (component.gameObject.name == childName) return component;
            return null;
        }
    }
}

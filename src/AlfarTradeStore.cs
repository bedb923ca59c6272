/*
 * Adds a second product list to the merchant's Buy panel whenever the open trader carries an
 * AlfarNexusBehaviour. The StoreGui Awake postfix makes one emptied, hidden copy of the vanilla
 * list root. Every FillList postfix destroys the previous rows and, if a nexus is active, builds
 * one row per offered product in that copy. The Hide postfix destroys the rows and hides the copy
 * again. The copy and the row list are static and shared by all three patches, so Create must have
 * run before Refresh can show anything.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RacesOfValheim
{
    // Wires the Neistnat Ljoskjarne's rows into the merchant's own Buy panel.
    //
    //   * a copy of m_listRoot/AlfarProductList, so vanilla FillList never
    //     touches the rows built here;
    //   * SetSizeWithCurrentAnchors on that copy, sized from the store's own
    //     m_itemlistBaseSize and m_itemSpacing.
    //
    // The coin icons on every row are deactivated -- these products are not
    // paid in coins.
    public static class AlfarNexusStore
    {
        /// <summary>
        /// The single shared copy of the list root, set once by Create; a non-null value is what
        /// stops a second copy from being made.
        /// </summary>
        private static RectTransform _list;
        /// <summary>
        /// Rows built by the latest Refresh, kept so that Clear destroys exactly these and nothing
        /// vanilla owns.
        /// </summary>
        private static readonly List<GameObject> _rows = new List<GameObject>();

        /// <summary>
        /// Null when there is no active trader or the trader has no AlfarNexusBehaviour; Refresh
        /// then leaves the copy hidden.
        /// </summary>
        public static AlfarNexusBehaviour ActiveNexus(StoreGui gui)
        {
            var trader = FactionMerchantRuntime.GetActiveTrader(gui);
            return trader != null ? trader.GetComponent<AlfarNexusBehaviour>() : null;
        }

        public static void Create(StoreGui gui)
        {
            if (gui == null || gui.m_listRoot == null || _list != null) return;
            GameObject clone = Object.Instantiate(gui.m_listRoot.gameObject, gui.m_listRoot.parent);
            clone.name = "AlfarProductList";
            _list = clone.GetComponent<RectTransform>();
            _list.anchoredPosition = gui.m_listRoot.anchoredPosition;
            // The copy carries over whatever rows vanilla had under its list root, so they are
            // removed here, and the copy stays inactive until a nexus is open.
            foreach (Transform child in _list) Object.Destroy(child.gameObject);
            clone.SetActive(false);
        }

        public static void Clear()
        {
            foreach (GameObject go in _rows) if (go != null) Object.Destroy(go);
            _rows.Clear();
            if (_list != null) _list.gameObject.SetActive(false);
        }

        public static void Refresh(StoreGui gui)
        {
            // Clearing first means repeated FillList calls never stack rows, and any trader
            // without a nexus ends with the copy hidden.
            Clear();
            var nexus = ActiveNexus(gui);
            if (nexus == null) return;
            if (_list == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] The Ljoskjarne's column was never built (did the patch on StoreGui.Awake fail?).");
                return;
            }
            _list.gameObject.SetActive(true);

            int row = 0;
            foreach (var product in nexus.OnOffer())
                BuildRow(gui, nexus, product, row++);

            // The height is never less than the store's base size: with a base of 500 and a
            // spacing of 60, three rows give max(500, 180) = 500 and ten rows give 600.
            float h = Traverse.Create(gui).Field("m_itemlistBaseSize").GetValue<float>();
            _list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(h, row * gui.m_itemSpacing));
        }

        private static string IconOf(AlfarNexusBehaviour.Product product)
        {
            switch (product)
            {
                case AlfarNexusBehaviour.Product.Drone:
                    return "TrophyDeathsquito";
                case AlfarNexusBehaviour.Product.Neistvordr:
                    return "TrophySurtling";
                case AlfarNexusBehaviour.Product.Eldingvordr:
                    return "TrophyAbomination";
                case AlfarNexusBehaviour.Product.Steinvordr:
                    return "TrophySGolem";
                default:
                    return "Crystal";
            }
        }

        private static void BuildRow(StoreGui gui, AlfarNexusBehaviour nexus,
            AlfarNexusBehaviour.Product product, int rowIndex)
        {
            GameObject go = Object.Instantiate(gui.m_listElement, _list);
            go.SetActive(true);

            RectTransform rt = (RectTransform)go.transform;
            // Centres the row horizontally and uses the same gap as a top margin: a 300-wide list
            // with 280-wide rows gives 10, so row 2 sits at y = -2 × spacing - 10.
            float xPadding = (_list.rect.width - rt.rect.width) / 2f;
            rt.anchoredPosition = new Vector2(xPadding, rowIndex * -gui.m_itemSpacing - xPadding);

            Sprite icon = Icon(IconOf(product));
            Image image = go.transform.Find("icon").GetComponent<Image>();
            if (icon != null) image.sprite = icon;

            string nameKey = AlfarNexusBehaviour.ProductName(product);
            go.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(nameKey);

            var price = FindDescendant<TMP_Text>(go.transform, "price");
            if (price != null) price.text = AlfarNexusBehaviour.PriceShort(product);

            // Any Image, inactive ones included, whose name contains "coin" in any letter case is
            // hidden.
            foreach (var coin in go.GetComponentsInChildren<Image>(true))
            {
                if (coin != null && coin.gameObject.name.ToLowerInvariant().Contains("coin"))
                    coin.gameObject.SetActive(false);
            }

            var tip = go.GetComponent<UITooltip>();
            if (tip != null)
                tip.Set(Localization.instance.Localize(nameKey),
                        nexus.Terms(product), gui.m_tooltipAnchor, Vector2.zero);

            // A click builds the product and then calls FillList through reflection; the patched
            // postfix runs Refresh, which destroys these rows and rebuilds them, so the clicked
            // row itself is replaced.
            AlfarNexusBehaviour.Product chosen = product;
            go.GetComponent<Button>().onClick.AddListener(() =>
            {
                nexus.BuildFromStore(chosen);
                Traverse.Create(gui).Method("FillList").GetValue();
            });
            _rows.Add(go);
        }

        // Vanilla icon only; null when the prefab or its icons are missing.
        private static Sprite Icon(string prefabName)
        {
            // Looks up the prefab through Jotunn's cache and takes the first entry of its shared
            // icons.
            ItemDrop drop = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        private static T FindDescendant<T>(Transform root, string childName) where T : Component
        {
            // Searches the whole subtree, including inactive objects and the root, and returns the
            // first component whose object name matches exactly, or null.
            foreach (var child in root.GetComponentsInChildren<T>(true))
                if (child.gameObject.name == childName) return child;
            return null;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "Awake")]
    public static class AlfarNexusStoreSetupPatch
    {
        public static void Postfix(StoreGui __instance) { AlfarNexusStore.Create(__instance); }
    }

    /// <summary>
    /// Every vanilla list fill, including the one a row click triggers, rebuilds the nexus rows
    /// after vanilla has built its own.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), "FillList")]
    public static class AlfarNexusStoreFillPatch
    {
        public static void Postfix(StoreGui __instance) { AlfarNexusStore.Refresh(__instance); }
    }

    [HarmonyPatch(typeof(StoreGui), "Hide")]
    public static class AlfarNexusStoreHidePatch
    {
        public static void Postfix() { AlfarNexusStore.Clear(); }
    }
}

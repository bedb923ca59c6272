/*
 * Adds the war totem's troop offers to the vanilla trader window through four Harmony patches on
 * StoreGui. Awake clones the store's list column once into a hidden, emptied copy. Every FillList
 * calls Refresh, which destroys the previous rows and shows the column only when the active trader
 * carries a TrolTotemBehaviour. It then builds one row per unlocked troop, and clicking a row
 * hires the troop and calls FillList again, which redraws through the same path. Hide clears the
 * rows, and a SelectItem prefix skips vanilla selection for traders with nothing to sell. The
 * column and row list are static and shared by every patch.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim
{
    // The war totem's offer window is a copy of the store's own list column, built
    // empty once and filled each time the store redraws its list.

    public static class TrolTotemStore
    {
        public static TrolTotemBehaviour ActiveTotem(StoreGui gui)
        {
            Trader active = FactionMerchantRuntime.GetActiveTrader(gui);
            return active != null ? active.GetComponent<TrolTotemBehaviour>() : null;
        }

        /// <summary>
        /// Rows built since the last Clear; Clear is the only place they are destroyed.
        /// </summary>
        private static readonly List<GameObject> _rows = new List<GameObject>();

        /// <summary>
        /// Null until Create runs. A destroyed Unity object compares equal to null, so a new
        /// StoreGui builds a fresh column.
        /// </summary>
        private static RectTransform _troopList;

        public static void Create(StoreGui gui)
        {
            if (gui == null || gui.m_listRoot == null)
            {
                Jotunn.Logger.LogWarning("[Trol] StoreGui has no m_listRoot; the war totem's window cannot be built.");
                return;
            }

            if (_troopList != null)
                return;

            // Cloning copies the vanilla list's existing children, which the loop below destroys;
            // the matching parent and anchored position put the copy over the vanilla list.
            GameObject column = UnityEngine.Object.Instantiate(gui.m_listRoot.gameObject, gui.m_listRoot.parent);
            column.name = "TrolTroopList";
            _troopList = column.GetComponent<RectTransform>();
            _troopList.anchoredPosition = gui.m_listRoot.anchoredPosition;
            foreach (Transform child in _troopList)
                UnityEngine.Object.Destroy(child.gameObject);
            _troopList.gameObject.SetActive(false);
        }

        public static void Clear()
        {
            foreach (GameObject row in _rows)
            {
                if (row != null)
                    UnityEngine.Object.Destroy(row);
            }
            _rows.Clear();

            if (_troopList != null)
                _troopList.gameObject.SetActive(false);
        }

        public static void Refresh(StoreGui gui)
        {
            // Clearing first stops rows piling up across repeated FillList calls and leaves the
            // column hidden for traders that are not totems.
            Clear();

            TrolTotemBehaviour totem = ActiveTotem(gui);
            if (totem == null)
                return;

            if (_troopList == null)
            {
                Jotunn.Logger.LogWarning("[Trol] The war totem's column was never built (did the patch on StoreGui.Awake fail?), so nothing can be drawn into it.");
                return;
            }

            _troopList.gameObject.SetActive(true);

            int shown = 0;
            int locked = 0;
            foreach (TrolTotem.Troop troop in TrolTotem.Troops)
            {
                // Locked troops are only counted, and shown advances just for drawn rows, so rows
                // stack without gaps: with troops A, B (needs upgrade) and C on an un-upgraded
                // totem, A gets row 0, C gets row 1 and locked is 1.
                if (troop.NeedsUpgrade && !totem.IsUpgraded())
                    locked++;
                else
                    BuildRow(gui, totem, troop, shown++);
            }

            // The column is never shorter than the store's base list size; with 3 rows and a
            // spacing of 64 it is 192 unless the base size is larger.
            float baseSize = Traverse.Create(gui).Field("m_itemlistBaseSize").GetValue<float>();
            _troopList.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, shown * gui.m_itemSpacing));

            Jotunn.Logger.LogInfo(
                string.Format("[Trol] War totem window: {0} warbands on offer, {1} still behind ", shown, locked) +
                string.Format("the king's head, {0}/{1} bands alive.", totem.CountGroups(), TrolTotem.MaxTroops));
        }

        private static void BuildRow(StoreGui gui, TrolTotemBehaviour totem, TrolTotem.Troop troop, int rowIndex)
        {
            GameObject row = UnityEngine.Object.Instantiate(gui.m_listElement, _troopList);
            row.SetActive(true);

            RectTransform rect = (RectTransform)row.transform;
            // The same inset centres the row horizontally and offsets it from the top; row 2 with
            // spacing 64 and inset 5 sits at y = -133.
            float inset = (_troopList.rect.width - rect.rect.width) / 2f;
            rect.anchoredPosition = new Vector2(inset, rowIndex * -gui.m_itemSpacing - inset);

            Sprite icon = TrophyIcon(troop.Icon);
            Image image = row.transform.Find("icon").GetComponent<Image>();
            if (icon != null)
                image.sprite = icon;
            else
                Jotunn.Logger.LogWarning("[Trol] No icon on '" + troop.Icon + "' for " + troop.Display + "; the row keeps whatever the cloned element was showing.");

            row.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(troop.Display);

            // Searches inactive descendants too, because the price text is not a direct child.
            TMP_Text price = FindDescendant<TMP_Text>(row.transform, "price");
            if (price != null)
                price.text = troop.Price.ToString();

            UITooltip tooltip = row.GetComponent<UITooltip>();
            if (tooltip != null)
                tooltip.Set(Localization.instance.Localize(troop.Display), Composition(troop), gui.m_tooltipAnchor, default(Vector2));

            // Only the id string is captured by the click handler.
            string id = troop.Id;
            row.GetComponent<Button>().onClick.AddListener(() =>
            {
                totem.HireFromStore(id);
                // Calling the private FillList triggers this class's FillList postfix, which
                // redraws the offers.
                Traverse.Create(gui).Method("FillList").GetValue();
            });

            _rows.Add(row);
        }

        private static string Composition(TrolTotem.Troop troop)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, int> member in troop.Members)
            {
                if (text.Length > 0)
                    text.Append('\n');
                // Builds lines like "2 x <creature name>", followed by a blank line and the
                // localized terms.
                text.Append(member.Value).Append(" x ").Append(CreatureName(member.Key));
            }
            text.Append("\n\n").Append(ModText.Get("rov_troop_trol_terms"));
            return text.ToString();
        }

        private static string CreatureName(string prefabName)
        {
            // Falls back to the raw prefab name when the prefab is not cached or has no display
            // name.
            Character creature = PrefabManager.Cache.GetPrefab<Character>(prefabName);
            if (creature == null || string.IsNullOrEmpty(creature.m_name))
                return prefabName;
            return Localization.instance.Localize(creature.m_name);
        }

        private static Sprite TrophyIcon(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return null;

            ItemDrop drop = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_icons
                : null;
            if (icons == null || icons.Length == 0)
                return null;
            // Uses the item's first icon; null leaves the cloned row's sprite in place.
            return icons[0];
        }

        private static T FindDescendant<T>(Transform root, string childName) where T : Component
        {
            // Includes inactive components and returns the first one, in hierarchy order, whose
            // object has the given name.
            foreach (T component in root.GetComponentsInChildren<T>(true))
            {
                if (component.gameObject.name == childName)
                    return component;
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "Awake")]
    public static class TrolTotemStoreSetupPatch
    {
        public static void Postfix(StoreGui __instance)
        {
            TrolTotemStore.Create(__instance);
        }
    }

    [HarmonyPatch(typeof(StoreGui), "FillList")]
    public static class TrolTotemStoreFillPatch
    {
        public static void Postfix(StoreGui __instance)
        {
            TrolTotemStore.Refresh(__instance);
        }
    }

    [HarmonyPatch(typeof(StoreGui), "Hide")]
    public static class TrolTotemStoreHidePatch
    {
        public static void Postfix()
        {
            TrolTotemStore.Clear();
        }
    }

    // Vanilla StoreGui.SelectItem indexes the item list blindly, so a trader with no
    // items crashes the store.

    [HarmonyPatch(typeof(StoreGui), "SelectItem", typeof(int), typeof(bool))]
    public static class StoreGuiEmptyCatalogueGuardPatch
    {
        /// <summary>
        /// Static, so the message is logged at most once while the game runs.
        /// </summary>
        private static bool _reported;

        /// <summary>
        /// Returning true lets vanilla SelectItem run; false skips it after clearing the selected
        /// item, which happens only when the active trader offers no items.
        /// </summary>
        public static bool Prefix(StoreGui __instance)
        {
            Trader trader = FactionMerchantRuntime.GetActiveTrader(__instance);
            if (trader == null)
                return true;

            if (trader.GetAvailableItems().Count > 0)
                return true;

            Traverse.Create(__instance).Field("m_selectedItem").SetValue(null);
            if (!_reported)
            {
                _reported = true;
                Jotunn.Logger.LogInfo(
                    "[Trol] '" + trader.m_name + "' has an empty catalogue; vanilla " +
                    "SelectItem was skipped so FillList can finish. Said once per session.");
            }
            return false;
        }
    }
}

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
    /// <summary>
    ///     The contract bank's column in StoreGui. Rows are cloned from the window's own list element, given the
    ///     crew's icon, name, price and tooltip, and hire the crew when clicked.
    /// </summary>
    public static class DvergarBancoStore
    {
        private static RectTransform _crewList;

        /// <summary>The contract bank behind the trader that is open right now, or null.</summary>
        public static DvergarBancoBehaviour ActiveBank(StoreGui gui)
        {
            Trader trader = FactionMerchantRuntime.GetActiveTrader(gui);
            return trader != null ? trader.GetComponent<DvergarBancoBehaviour>() : null;
        }

        /// <summary>Builds the column once, as an emptied copy of the window's list root, and hides it.</summary>
        public static void Create(StoreGui gui)
        {
            if (gui == null || gui.m_listRoot == null)
            {
                Jotunn.Logger.LogWarning("[Dvergar] StoreGui has no m_listRoot; the contract bank's window cannot be built.");
                return;
            }

            if (_crewList != null)
            {
                return;
            }

            GameObject column = Object.Instantiate(gui.m_listRoot.gameObject, gui.m_listRoot.parent);
            column.name = "DvergarCrewList";
            _crewList = column.GetComponent<RectTransform>();
            _crewList.anchoredPosition = gui.m_listRoot.anchoredPosition;

            foreach (Transform child in _crewList)
            {
                Object.Destroy(child.gameObject);
            }

            column.SetActive(false);
        }

        /// <summary>Tears the rows down and hides the column. Called before a redraw and when the window closes.</summary>
        public static void Clear()
        {
            foreach (GameObject row in _rows)
            {
                if (row != null)
                {
                    Object.Destroy(row);
                }
            }

            _rows.Clear();

            if (_crewList != null)
            {
                _crewList.gameObject.SetActive(false);
            }
        }

        /// <summary>Redraws the column for the open bank, after the window has drawn its own stock.</summary>
        public static void Refresh(StoreGui gui)
        {
            Clear();

            DvergarBancoBehaviour bank = ActiveBank(gui);
            if (bank == null)
            {
                return;
            }

            if (_crewList == null)
            {
                Jotunn.Logger.LogWarning("[Dvergar] The contract bank's column was never built (did the patch on StoreGui.Awake fail?), so nothing can be drawn into it.");
                return;
            }

            _crewList.gameObject.SetActive(true);

            int shown = 0;
            int held = 0;
            foreach (DvergarBanco.Troop troop in DvergarBanco.Troops)
            {
                if (troop.NeedsUpgrade && !bank.IsUpgraded())
                {
                    held++;
                    continue;
                }

                BuildRow(gui, bank, troop, shown++);
            }

            // The column is sized to what it actually holds.
            float itemListBaseSize = Traverse.Create(gui).Field("m_itemlistBaseSize").GetValue<float>();
            _crewList.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(itemListBaseSize, shown * gui.m_itemSpacing));

            Jotunn.Logger.LogInfo($"[Dvergar] Contract bank window: {shown} crews on offer, {held} still behind " +
                                  $"the Queen, {bank.CountGroups()}/{DvergarBanco.MaxTroops} contracts live.");
        }

        /// <summary>One contract as a row cloned from the window's list element: icon, name, price, tooltip and a click that hires it.</summary>
        private static void BuildRow(StoreGui gui, DvergarBancoBehaviour bank, DvergarBanco.Troop troop, int rowIndex)
        {
            GameObject element = Object.Instantiate(gui.m_listElement, _crewList);
            element.SetActive(true);
            RectTransform row = (RectTransform)element.transform;

            float inset = (_crewList.rect.width - row.rect.width) / 2f;
            row.anchoredPosition = new Vector2(inset, rowIndex * -gui.m_itemSpacing - inset);

            Sprite icon = TrophyIcon(troop.Icon);
            Image image = element.transform.Find("icon").GetComponent<Image>();
            if (icon != null)
            {
                image.sprite = icon;
            }
            else
            {
                Jotunn.Logger.LogWarning($"[Dvergar] No icon on '{troop.Icon}' for {troop.Display}; the row keeps whatever the cloned element was showing.");
            }

            element.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(troop.Display);

            TMP_Text price = FindDescendant<TMP_Text>(element.transform, "price");
            if (price != null)
            {
                price.text = DvergarBanco.PriceFor(troop).ToString();
            }

            UITooltip hover = element.GetComponent<UITooltip>();
            if (hover != null)
            {
                hover.Set(Localization.instance.Localize(troop.Display), Composition(troop), gui.m_tooltipAnchor, Vector2.zero);
            }

            string id = troop.Id;
            element.GetComponent<Button>().onClick.AddListener(delegate
            {
                bank.HireFromStore(id);

                // Redraw at once so the live count is current.
                Traverse.Create(gui).Method("FillList").GetValue();
            });

            _rows.Add(element);
        }

        /// <summary>Tooltip text: who turns up, the reduced price if there is one, and the terms.</summary>
        private static string Composition(DvergarBanco.Troop troop)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, int> part in troop.Members)
            {
                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }

                builder.Append(part.Value).Append(" x ").Append(CreatureName(part.Key));
            }

            int price = troop.Price;
            int signed = DvergarBanco.PriceFor(troop);
            if (signed < price)
            {
                builder.Append("\n\n").Append(ModText.Get("rov_troop_dvergar_seal_price", price, signed));
            }

            builder.Append("\n\n").Append(ModText.Get("rov_troop_dvergar_terms"));
            return builder.ToString();
        }

        /// <summary>What the creature is called, off its own prefab, falling back to the prefab's name.</summary>
        private static string CreatureName(string prefabName)
        {
            Character creature = PrefabManager.Cache.GetPrefab<Character>(prefabName);
            return creature != null && !string.IsNullOrEmpty(creature.m_name) ? Localization.instance.Localize(creature.m_name) : prefabName;
        }

        /// <summary>The first icon out of an item's shared data, or null.</summary>
        private static Sprite TrophyIcon(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>Transform.Find only matches direct children, so this looks for the name across the whole subtree.</summary>
        private static T FindDescendant<T>(Transform root, string childName) where T : Component
        {
            foreach (T component in root.GetComponentsInChildren<T>(true))
            {
                if (component.gameObject.name == childName)
                {
                    return component;
                }
            }

            return null;
        }

        private static readonly List<GameObject> _rows = new List<GameObject>();
    }

    /// <summary>
    ///     Build the column once, when the store window wakes.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), "Awake")]
    public static class DvergarBancoStoreSetupPatch
    {
        public static void Postfix(StoreGui __instance)
        {
            DvergarBancoStore.Create(__instance);
        }
    }

    /// <summary>
    ///     FillList draws the window's own stock every time it opens or something is bought, so the column is
    ///     redrawn after it.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), "FillList")]
    public static class DvergarBancoStoreFillPatch
    {
        public static void Postfix(StoreGui __instance)
        {
            DvergarBancoStore.Refresh(__instance);
        }
    }

    [HarmonyPatch(typeof(StoreGui), "Hide")]
    public static class DvergarBancoStoreHidePatch
    {
        public static void Postfix()
        {
            DvergarBancoStore.Clear();
        }
    }
}

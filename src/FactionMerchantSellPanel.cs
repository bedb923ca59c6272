/*
 * Adds a second list beside the store's buy list, where the player sells goods named in the
 * current faction merchant's catalog. CreateSellColumn clones the store's list root once,
 * RefreshSellColumn rebuilds its rows from the player's inventory, and ClearSellColumn destroys
 * them. Patches on StoreGui Awake, FillList and Hide call these three methods. A sale removes the
 * items, pays the catalog price per unit in coins, and calls FillList again, which rebuilds this
 * column through its patch.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RacesOfValheim
{
  public static class FactionMerchantSellPanel
  {
    /// <summary>
    /// The clone is placed 260 units to the right of the buy list, at the same height.
    /// </summary>
    private const float ColumnOffsetX = 260f;

    private static RectTransform _sellListRoot;
    private static readonly List<GameObject> _sellRows = new List<GameObject>();

    /// <summary>
    /// Runs once per root. A destroyed Unity object compares equal to null, so a new StoreGui gets
    /// a fresh column if the old root is gone.
    /// </summary>
    public static void CreateSellColumn(StoreGui gui)
    {
      if (_sellListRoot != null || gui.m_listRoot == null)
      {
        return;
      }

      GameObject root = UnityEngine.Object.Instantiate(gui.m_listRoot.gameObject, gui.m_listRoot.parent);
      root.name = "FactionSellList";
      RectTransform rt = root.GetComponent<RectTransform>();
      rt.anchoredPosition = gui.m_listRoot.anchoredPosition + new Vector2(ColumnOffsetX, 0f);
      _sellListRoot = rt;
    }

    /// <summary>
    /// Skips rows that are already destroyed. Destroy takes effect at the end of the frame.
    /// </summary>
    public static void ClearSellColumn()
    {
      foreach (GameObject row in _sellRows)
      {
        if (row != null)
        {
          UnityEngine.Object.Destroy(row);
        }
      }
      _sellRows.Clear();
    }

    /// <summary>
    /// Makes one row for each catalog entry the player holds, in catalog order, with all matching
    /// stacks summed. For example, stacks of 50 and 20 Resin give a single row reading x70. The
    /// height is the larger of the base size and rows × spacing, so 3 rows at spacing 60 need 180.
    /// </summary>
    public static void RefreshSellColumn(StoreGui gui)
    {
      ClearSellColumn();
      Trader trader = FactionMerchantRuntime.GetActiveTrader(gui);
      if (_sellListRoot == null || trader == null)
      {
        return;
      }

      FactionMerchant merchant = trader.GetComponent<FactionMerchant>();
      if (merchant == null)
      {
        return;
      }

      Player player = Player.m_localPlayer;
      if (player == null)
      {
        return;
      }

      List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
      int rowIndex = 0;
      foreach (FactionMerchantCatalog.CatalogEntry entry in merchant.Shop.Items)
      {
        List<ItemDrop.ItemData> matches = items.FindAll(i => i.m_dropPrefab != null && i.m_dropPrefab.name == entry.PrefabName);
        if (matches.Count == 0)
        {
          continue;
        }

        int total = 0;
        foreach (ItemDrop.ItemData m in matches)
        {
          total += m.m_stack;
        }

        BuildRow(gui, entry, matches[0], total, rowIndex);
        rowIndex++;
      }

      float listRootBaseSize = Traverse.Create(gui).Field("m_itemlistBaseSize").GetValue<float>();
      float height = Mathf.Max(listRootBaseSize, rowIndex * gui.m_itemSpacing);
      _sellListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    /// <summary>
    /// Centres the row across the list and steps it down by the spacing. For example, a list 300
    /// wide and a row 260 wide give an inset of 20, and row 2 at spacing 60 sits at y = −140. The
    /// price shown is the per-unit price. A click while holding either Ctrl key sells every
    /// matching stack; a plain click sells one unit.
    /// </summary>
    private static void BuildRow(StoreGui gui, FactionMerchantCatalog.CatalogEntry entry, ItemDrop.ItemData sample, int totalCount, int rowIndex)
    {
      GameObject row = UnityEngine.Object.Instantiate(gui.m_listElement, _sellListRoot);
      row.SetActive(true);

      RectTransform rt = (RectTransform)row.transform;
      float listWidth = _sellListRoot.rect.width;
      float rowWidth = rt.rect.width;
      float leftInset = (listWidth - rowWidth) / 2f;
      rt.anchoredPosition = new Vector2(leftInset, rowIndex * -gui.m_itemSpacing - leftInset);

      row.transform.Find("icon").GetComponent<Image>().sprite = sample.m_shared.m_icons[0];

      string label = Localization.instance.Localize(sample.m_shared.m_name);
      if (totalCount > 1)
      {
        label += " x" + totalCount;
      }
      row.transform.Find("name").GetComponent<TMP_Text>().text = label;

      TMP_Text priceText = FindDescendant<TMP_Text>(row.transform, "price");
      if (priceText != null)
      {
        priceText.text = entry.Price.ToString();
      }

      UITooltip tooltip = row.GetComponent<UITooltip>();
      if (tooltip != null)
      {
        tooltip.Set(sample.m_shared.m_name, sample.GetTooltip(totalCount), gui.m_tooltipAnchor, new Vector2());
      }

      row.GetComponent<Button>().onClick.AddListener(() =>
      {
        bool sellStack = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        SellCatalogItem(gui, entry, sellStack);
      });

      _sellRows.Add(row);
    }

    /// <summary>
    /// Re-reads the inventory at click time, so the count shown in the row is not relied on. For
    /// example, 70 Resin at 5 sold as a whole stack pays 350 coins. If the coins cannot be added to
    /// the inventory, they are dropped in front of the player in stacks of at most the coin's
    /// maximum stack size, and at least 1 per drop so the loop always ends. OnSold runs next, and
    /// then FillList rebuilds the lists.
    /// </summary>
    private static void SellCatalogItem(StoreGui gui, FactionMerchantCatalog.CatalogEntry entry, bool sellStack)
    {
      Player player = Player.m_localPlayer;
      if (player == null)
      {
        return;
      }

      Inventory inv = player.GetInventory();
      List<ItemDrop.ItemData> matches = inv.GetAllItems().FindAll(i => i.m_dropPrefab != null && i.m_dropPrefab.name == entry.PrefabName);
      if (matches.Count == 0)
      {
        return;
      }

      int sold;
      if (sellStack)
      {
        sold = 0;
        foreach (ItemDrop.ItemData m in new List<ItemDrop.ItemData>(matches))
        {
          sold += m.m_stack;
          inv.RemoveItem(m);
        }
      }
      else
      {
        sold = 1;
        inv.RemoveOneItem(matches[0]);
      }

      if (sold <= 0)
      {
        return;
      }

      int payout = entry.Price * sold;
      GameObject coinPrefab = gui.m_coinPrefab.gameObject;
      if (inv.AddItem(coinPrefab.name, payout, gui.m_coinPrefab.m_itemData.m_quality, gui.m_coinPrefab.m_itemData.m_variant, 0L, "", false, false) == null)
      {
        int remaining = payout;
        while (remaining > 0)
        {
          ItemDrop dropped = UnityEngine.Object.Instantiate(gui.m_coinPrefab, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
          int amount = Mathf.Min(remaining, Mathf.Max(1, dropped.m_itemData.m_shared.m_maxStackSize));
          dropped.SetStack(amount);
          remaining -= amount;
        }
      }

      Trader workingTrader = FactionMerchantRuntime.GetActiveTrader(gui);
      if (workingTrader != null)
      {
        workingTrader.OnSold();
      }
      Traverse.Create(gui).Method("FillList").GetValue();
    }

    /// <summary>
    /// Searches inactive children as well, and returns the first component whose object has the
    /// given name, or null. BuildRow then leaves the price text unset.
    /// </summary>
    private static T FindDescendant<T>(Transform root, string childName) where T : Component
    {
      foreach (T candidate in root.GetComponentsInChildren<T>(true))
      {
        if (candidate.gameObject.name == childName)
        {
          return candidate;
        }
      }
      return null;
    }
  }
}

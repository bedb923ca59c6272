using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
  // Turns every creature whose prefab name has a shop in the catalog into
  // a merchant.
  [HarmonyPatch(typeof(Character), "Awake")]
  public static class FactionMerchantSetupPatch
  {
    private const float DialogHideDelay = 6f;

    private static readonly string[] GenericGreets = { "..." };
    private static readonly string[] GenericGoodbye = { "..." };
    private static readonly string[] GenericStartTrade = { "$rov_merchant_start_trade" };
    private static readonly string[] GenericBuy = { "$rov_merchant_buy" };
    private static readonly string[] GenericSell = { "$rov_merchant_sell" };

    public static void Postfix(Character __instance)
    {
      // Read at the moment the mob wakes rather than once at load.
      if (!FactionsConfig.Merchants)
      {
        return;
      }
      if (__instance == null)
      {
        return;
      }
      GameObject obj = __instance.gameObject;
      if (obj.GetComponent<FactionMerchant>() != null)
      {
        return;
      }

      string cleanName = obj.name.Replace("(Clone)", "").Trim();
      if (!FactionMerchantCatalog.Shops.TryGetValue(cleanName, out FactionMerchantCatalog.ShopDefinition shop))
      {
        return;
      }

      FactionMerchant marker = obj.AddComponent<FactionMerchant>();
      marker.Shop = shop;

      // A mob that lacks a Trader gets one.
      Trader trader = obj.GetComponent<Trader>();
      if (trader == null)
      {
        trader = obj.AddComponent<Trader>();
      }

      trader.m_name = shop.DisplayName;
      trader.m_hideDialogDelay = DialogHideDelay;
      trader.m_items.Clear();

      foreach (FactionMerchantCatalog.CatalogEntry entry in shop.Items)
      {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(entry.PrefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
          // A name nothing recognizes is a typo in the catalog, not a
          // reason to take the whole merchant down.
          UnityEngine.Debug.LogWarning("[Factions] " + shop.DisplayName + ": unrecognized item prefab '" + entry.PrefabName + "', skipped.");
          continue;
        }

        trader.m_items.Add(new Trader.TradeItem
        {
          m_prefab = drop,
          m_stack = 1,
          m_price = entry.Price,
          m_name = string.Empty,
          m_tooltip = string.Empty,
          m_buyKey = string.Empty,
          m_incrementKey = string.Empty,
          m_buyPlayerEffects = new EffectList(),
        });
      }

      trader.m_randomGreets = new List<string>(GenericGreets);
      trader.m_randomGoodbye = new List<string>(GenericGoodbye);
      trader.m_randomStartTrade = new List<string>(GenericStartTrade);
      trader.m_randomBuy = new List<string>(GenericBuy);
      trader.m_randomSell = new List<string>(GenericSell);

      // Only chatter comes from the per-creature pool.
      trader.m_randomTalk = new List<string>(FactionMerchantJokes.Lines.TryGetValue(shop.JokeCategory, out string[] talk) ? talk : GenericGreets);
    }
  }
}

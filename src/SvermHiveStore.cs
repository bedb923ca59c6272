using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The hive's stock made spendable: the same trade window the traders
    /// use, though the hive is not a trader anywhere.
    ///
    /// The window reads its stock from a Trader instance, so one is built per
    /// nest on first use and kept under it, naming the hive it spends for.
    /// </summary>
    public static class SvermHiveStore
    {
        /// <summary>Opens the nest's shop, building it the first time. Returns whether it opened.</summary>
        public static bool Open(GameObject host, SvermHiveBehaviour hive, Player player)
        {
            if (host == null || hive == null || player == null || StoreGui.instance == null) return false;
            Trader trader = Mount(host, hive);
            if (trader == null) return false;
            StoreGui.instance.Show(trader);
            return true;
        }

        private static Trader Mount(GameObject host, SvermHiveBehaviour hive)
        {
            SvermHiveShop shop = host.GetComponentInChildren<SvermHiveShop>(true);
            if (shop != null)
            {
                shop.Hive = hive;
                return shop.GetComponent<Trader>();
            }

            GameObject child = new GameObject("SvermHiveMerchant");
            child.transform.SetParent(host.transform, false);
            shop = child.AddComponent<SvermHiveShop>();
            shop.Hive = hive;

            var trader = child.AddComponent<Trader>();
            trader.m_name = "$rov_piece_sverm_broodmound_name";
            trader.enabled = false;
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalk = new List<string>();
            trader.m_randomGreets = new List<string>();
            trader.m_randomGoodbye = new List<string>();
            trader.m_randomStartTrade = new List<string>();
            trader.m_randomBuy = new List<string>();
            trader.m_randomSell = new List<string>();
            return trader;
        }

        /// <summary>The hive whose window is open right now, or null when it is some other shop's.</summary>
        public static SvermHiveBehaviour ActiveHive(StoreGui gui)
        {
            Trader trader = FactionMerchantRuntime.GetActiveTrader(gui);
            var shop = trader != null ? trader.GetComponent<SvermHiveShop>() : null;
            return shop != null ? shop.Hive : null;
        }

        /// <summary>Feeds the hive one stack of food from the carry, and says so.</summary>
        public static bool FeedOneStack(SvermHiveBehaviour hive, Player player)
        {
            if (hive == null || player == null) return false;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return false;
            float room = SvermBiomass.Space(hive.transform);
            if (room <= 0f)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_hive_full_give_time_digest"));
                return true;
            }
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (item == null || item.m_stack <= 0) continue;
                float each = SvermBiomass.ValueOf(item);
                if (each <= 0f) continue;
                int take = Mathf.Min(item.m_stack, Mathf.FloorToInt(room / each));
                if (take <= 0) continue;
                string name = Localization.instance.Localize(item.m_shared.m_name);
                float gained = SvermBiomass.Swallow(hive.transform, take * each);
                inventory.RemoveItem(item, take);
                player.Message(MessageHud.MessageType.TopLeft,
                    ModText.Get("rov_msg_sverm_x_biomass_digesting", name, take, gained.ToString("0")));
                return true;
            }
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_nothing_here_will_eat_food"));
            return true;
        }
    }

    /// <summary>
    /// Marks the little trader the hive mounts on itself, so the window's
    /// opener finds the nest behind the shop.
    /// </summary>
    public class SvermHiveShop : MonoBehaviour
    {
        public SvermHiveBehaviour Hive;
    }
}

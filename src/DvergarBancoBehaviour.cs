/*
 * Runs a networked bank where Dvergar players hire crews of thralls for coins and upgrade the bank
 * with a QueenDrop. Using the Switch goes to OnUse, which either tries the upgrade or opens the
 * Trader's store window; the store calls HireFromStore, which checks locally, takes the coins and
 * sends RoV_DvergarHire. Only the ZDO owner acts on that RPC: it rechecks the limit and the
 * upgrade, then either spawns the members under one group key or sends RoV_DvergarRefund back to
 * the sender. The upgrade flag and the group counter live in the bank's ZDO. The contract count is
 * rebuilt on each call from the group keys on thralls bound to the bank's position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    ///     The contract bank. Dvergar hire crews of thralls here for coins through the trader window, and a
    ///     QueenDrop handed over once the progression allows it upgrades the bank so its better contracts open up.
    ///     The client only asks; the owner of the bank spawns the crews.
    /// </summary>
    public class DvergarBancoBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Awake replaces its use and hover callbacks; if it is left null, no handlers are
        /// attached.
        /// </summary>
        public Switch m_switch;

        /// <summary>Ledger and coins — set up in the prefab.</summary>
        public GameObject m_coinPile;

        /// <summary>
        /// ZDO keys for the upgrade flag and for the last group number handed out. The counter is
        /// stored with the bank so that each hire gets a new number.
        /// </summary>
        private const string KeyUpgraded = "RoV_dvergarBankUpgraded";
        private const string KeyNextGroup = "RoV_dvergarBankNextGroup";

        private ZNetView m_nview;

        private const string CoinsPrefab = "Coins";

        // ------------------------------------------------------------------ life

        private void Awake()
        {
            // The station is registered before the network check, so it is registered even when
            // there is no ZDO; OnDestroy undoes this.
            RaisedThrall.RegisterStation(transform);
            m_nview = GetComponent<ZNetView>();
            // Without a ZDO there is nowhere to keep state and no way to route RPCs, so no
            // callbacks, RPCs or polling are set up.
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return;
            }

            if (m_switch != null)
            {
                m_switch.m_onUse = OnUse;
                m_switch.m_onHover = Hover;
            }

            m_nview.Register<string>("RoV_DvergarHire", RPC_Hire);
            m_nview.Register<string>("RoV_DvergarRefund", RPC_Refund);
            m_nview.Register("RoV_DvergarUpgrade", RPC_Upgrade);

            // Polls every two seconds after a half-second delay, because the owner writes the
            // upgrade flag through the ZDO and nothing here signals that change.
            InvokeRepeating(nameof(UpdatePile), 0.5f, 2f);
        }

        private void OnDestroy()
        {
            RaisedThrall.UnregisterStation(transform);
        }

        private void UpdatePile()
        {
            if (m_coinPile != null)
            {
                m_coinPile.SetActive(IsUpgraded());
            }
        }

        // ---------------------------------------------------------------- dealing

        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            // Only players can deal here; false tells the Switch that nothing was handled.
            if (!(user is Player player))
            {
                return false;
            }

            if (!DvergarRace.IsDvergar())
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_ledger_not_written"));
                return item != null;
            }

            // QueenDrop is matched by its drop prefab name. Any other held item is refused with
            // the game's wontwork message, and only an empty-handed use opens the store.
            if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "QueenDrop")
            {
                return TryUpgrade(player, item);
            }

            if (item != null)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return true;
            }

            return OpenStore(player);
        }

        /// <summary>The only way the bank gets upgraded, and the QueenDrop has to be handed over physically.</summary>
        private bool TryUpgrade(Player player, ItemDrop.ItemData item)
        {
            if (IsUpgraded())
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_has_already_had_one"));
                return true;
            }

            // The progression state must be at or past DvergarBanco.UpgradeProgressionState; if
            // this check fails, the item stays in the inventory.
            if (BossProgressionManager.GetCurrentProgressionState() < DvergarBanco.UpgradeProgressionState)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_not_while_she_still_sits"));
                return true;
            }

            // The item leaves the inventory here, but the flag itself is written by the owner in
            // RPC_Upgrade.
            player.GetInventory().RemoveItem(item, 1);
            // With no target this goes to the ZDO owner, the only peer that writes the flag.
            m_nview.InvokeRPC("RoV_DvergarUpgrade");
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_ledger_rewritten_better_names_sign"));
            return true;
        }

        /// <summary>Open the trader window for this bank.</summary>
        private bool OpenStore(Player player)
        {
            Trader trader = GetComponent<Trader>();
            // Needs a Trader on the same object and a live StoreGui; false reports the use as not
            // handled.
            if (trader == null || StoreGui.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_ledger_shut"));
                return false;
            }

            StoreGui.instance.Show(trader);
            return true;
        }

        /// <summary>Paid at the window: checks the limit and the coins, takes the coins and asks the owner to spawn the crew.</summary>
        public void HireFromStore(string troopId)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            DvergarBanco.Troop troop = DvergarBanco.Find(troopId);
            if (troop == null)
            {
                return;
            }

            // RPC_Hire repeats these checks on the owner. Doing them here first means no coins are
            // taken for a hire that would be refused at once; an upgrade-only crew on an
            // unupgraded bank returns without a message.
            if (troop.NeedsUpgrade && !IsUpgraded())
            {
                return;
            }

            // The limit counts contracts among thralls bound at this bank's position; at MaxTroops
            // nothing is charged.
            if (CountGroups() >= DvergarBanco.MaxTroops)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_five_contracts_all_ledger_holds"));
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // PriceFor can be lower than troop.Price. RPC_Refund computes the same figure, so a
            // refund pays back what was charged here.
            int price = DvergarBanco.PriceFor(troop);
            if (CountCoins(inventory) < price)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_not_enough_coins"));
                return;
            }

            // Coins are taken before the RPC is sent, so a hire the owner refuses depends on
            // RoV_DvergarRefund to return them.
            TakeCoins(inventory, price);
            m_nview.InvokeRPC("RoV_DvergarHire", troop.Id);
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_signs", troop.Display));
        }

        /// <summary>How many coins the inventory holds, across every stack.</summary>
        private static int CountCoins(Inventory inventory)
        {
            int total = 0;
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                if (stack != null && stack.m_dropPrefab != null && stack.m_dropPrefab.name == CoinsPrefab)
                {
                    total += stack.m_stack;
                }
            }

            return total;
        }

        private static void TakeCoins(Inventory inventory, int amount)
        {
            // Iterates over a copy because RemoveItem changes the inventory while the loop runs.
            // Stacks are drawn in inventory order: paying 150 from stacks of 100 and 80 takes 100,
            // then 50, and leaves 30.
            foreach (ItemDrop.ItemData stack in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (amount <= 0)
                {
                    return;
                }

                if (stack == null || stack.m_dropPrefab == null || stack.m_dropPrefab.name != CoinsPrefab)
                {
                    continue;
                }

                int take = Mathf.Min(amount, stack.m_stack);
                inventory.RemoveItem(stack, take);
                amount -= take;
            }
        }

        // -------------------------------------------------------------- spawning

        /// <summary>
        ///     Spawns every member of a contract at the bank as one group, on the owner only. Refused when the
        ///     limit is reached, or when the contract needs an upgraded bank and this one is not.
        /// </summary>
        private void RPC_Hire(long sender, string troopId)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }

            DvergarBanco.Troop troop = DvergarBanco.Find(troopId);
            if (troop == null)
            {
                return;
            }

            if (CountGroups() >= DvergarBanco.MaxTroops || (troop.NeedsUpgrade && !IsUpgraded()))
            {
                m_nview.InvokeRPC(sender, "RoV_DvergarRefund", troopId);
                return;
            }

            // The counter is incremented and stored before anything spawns: a stored 4 gives this
            // hire 5 and the key troopId#5.
            int group = m_nview.GetZDO().GetInt(KeyNextGroup, 0) + 1;
            m_nview.GetZDO().Set(KeyNextGroup, group);

            // Every member spawned for this hire carries this key, which lets CountGroups count
            // the whole crew as one contract.
            string groupKey = troopId + "#" + group;
            foreach (KeyValuePair<string, int> part in troop.Members)
            {
                // Members for which HiredNameFor gives no hired prefab name are skipped without a
                // warning.
                string hiredAs = DvergarBanco.HiredNameFor(part.Key);
                if (hiredAs == null)
                {
                    continue;
                }

                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hiredAs) : null;
                if (prefab == null)
                {
                    Jotunn.Logger.LogWarning($"[Dvergar] No '{hiredAs}' in ZNetScene; part of {troop.Display} did not turn up for work.");
                    continue;
                }

                // part.Value is the head count; zero or a negative value spawns nobody.
                for (int i = 0; i < part.Value; i++)
                {
                    SpawnOne(prefab, groupKey);
                }
            }
        }

        private void SpawnOne(GameObject prefab, string group)
        {
            // A random offset within 3 units, flattened onto the ground plane and raised 0.5. Yaw
            // is a whole degree from 0 to 359, since the int Range excludes its maximum.
            Vector3 offset = UnityEngine.Random.insideUnitSphere * 3f;
            offset.y = 0f;

            Vector3 position = transform.position + offset + Vector3.up * 0.5f;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));

            ZNetView view = spawned.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // The tag is only written when the spawned view has a valid ZDO; untagged spawns
                // are not counted by CountGroups.
                view.GetZDO().Set("RoV_dvergarGroup", group);
            }

            RaisedThrall thrall = spawned.GetComponent<RaisedThrall>();
            if (thrall != null)
            {
                // Binds the thrall to the bank's position, which RaisedThrall.BoundTo later
                // matches in CountGroups.
                thrall.Bind(transform.position);
            }
        }

        /// <summary>The owner turned the contract down: the coins paid at the window go back to the player.</summary>
        private void RPC_Refund(long sender, string troopId)
        {
            Player player = Player.m_localPlayer;
            // Only a refund sent by the bank's current owner is accepted, so only the owner's
            // refusal returns coins.
            if (player == null || player.GetInventory() == null || !m_nview.IsValid() || sender != m_nview.GetZDO().GetOwner())
            {
                return;
            }

            DvergarBanco.Troop troop = DvergarBanco.Find(troopId);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinsPrefab) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (troop == null || drop == null)
            {
                return;
            }

            int price = DvergarBanco.PriceFor(troop);
            // Clones the coin prefab's item data and sets its stack to the price. If the inventory
            // cannot take it, the coins are dropped at the player's position instead.
            ItemDrop.ItemData coins = drop.m_itemData.Clone();
            coins.m_dropPrefab = prefab;
            coins.m_stack = price;
            if (!player.GetInventory().AddItem(coins))
            {
                ItemDrop.DropItem(coins, price, player.transform.position, Quaternion.identity);
            }

            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_five_contracts_all_ledger_holds"));
        }

        private void RPC_Upgrade(long sender)
        {
            // Only the owner writes the flag; every other receiver ignores the call.
            if (!m_nview.IsOwner())
            {
                return;
            }

            m_nview.GetZDO().Set(KeyUpgraded, true);
        }

        // ------------------------------------------------------------------ state

        public bool IsUpgraded()
        {
            // False whenever the view is missing or invalid, so such a bank never counts as
            // upgraded and its upgrade-only contracts stay closed.
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyUpgraded);
        }

        /// <summary>Which contract this thrall was hired under, read from its ZDO, or null.</summary>
        private static string GroupOf(RaisedThrall thrall)
        {
            ZNetView view = thrall != null ? thrall.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return null;
            }

            string value = view.GetZDO().GetString("RoV_dvergarGroup", "");
            // The empty default for a missing key becomes null, so thralls without a tag are
            // skipped.
            return !string.IsNullOrEmpty(value) ? value : null;
        }

        /// <summary>How many contracts are live among the thralls bound to this bank.</summary>
        public int CountGroups()
        {
            // A set, so members of one contract count once: three thralls tagged A#1 and two
            // tagged B#2 make 2.
            HashSet<string> groups = new HashSet<string>();
            foreach (RaisedThrall thrall in RaisedThrall.BoundTo(transform.position))
            {
                string group = GroupOf(thrall);
                if (group != null)
                {
                    groups.Add(group);
                }
            }

            return groups.Count;
        }

        /// <summary>Hover text: live contracts, the trader discount if any, the upgrade hint and how to use the bank.</summary>
        private string Hover()
        {
            string text = ModText.Get("rov_hover_dvergar_contracts", CountGroups(), DvergarBanco.MaxTroops);

            // The discount is clamped to 0..1 and shown as a whole percent, so 0.25 shows as 25;
            // at zero the line is left out.
            float discount = Mathf.Clamp01(DvergarProgression.Current.TraderBuyDiscount);
            if (discount > 0f)
            {
                text += ModText.Get("rov_hover_dvergar_seal_worth_off", Mathf.RoundToInt(discount * 100f));
            }

            if (!IsUpgraded())
            {
                text += ModText.Get("rov_hover_dvergar_what_queen_left_behind_buys");
            }

            text += ModText.Get("rov_hover_dvergar_read_ledger");

            // The bank's name token is localized together with the assembled text, which sits in
            // parentheses.
            return Localization.instance.Localize("$rov_piece_dvergar_contractbank_name (" + text + ")");
        }
    }
}

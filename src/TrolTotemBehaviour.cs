// The war totem's behaviour: hiring troops, the Yagluth upgrade and the hover text (moved here from
// RacesOfValheim.3.cs, which stays out of the build).
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RacesOfValheim
{
    /// <summary>
    /// Sits on the totem piece together with a ZNetView, a Switch and, for the store, a Trader. The
    /// Switch sends use and hover here. Hiring, refunds and the upgrade travel as RPCs, so within
    /// these methods only the ZDO owner writes the upgrade flag and the group counter.
    /// </summary>
    public class TrolTotemBehaviour : MonoBehaviour
    {
        /// <summary>
        /// These are ZDO keys. The first is a bool that RPC_Upgrade sets. The second is a counter
        /// that RPC_Hire raises on every accepted hire, so each warband tag it builds is different.
        /// </summary>
        private const string KeyUpgraded = "RoV_trolTotemUpgraded";
        private const string KeyNextGroup = "RoV_trolTotemNextGroup";

        /// <summary>
        /// Awake hooks this Switch's use and hover callbacks. If it is still null when Awake runs,
        /// using the totem does nothing.
        /// </summary>
        public Switch m_switch;

        /// <summary>
        /// UpdateHeads shows or hides this object every two seconds to match the upgrade flag. It
        /// may be left null.
        /// </summary>
        public GameObject m_yagluthHead;

        private ZNetView m_nview;

        /// <summary>
        /// Coin stacks are recognised by their drop prefab's name when counting coins, taking them
        /// and refunding them.
        /// </summary>
        private const string CoinsPrefab = "Coins";
        private void Awake()
        {
            // The station is registered before the ZNetView check, so it is known even when the
            // view has no ZDO. OnDestroy removes it again.
            RaisedThrall.RegisterStation(transform);

            m_nview = GetComponent<ZNetView>();
            // Without a ZDO, neither the Switch callbacks, the RPCs nor the head polling are set
            // up.
            if (m_nview == null || m_nview.GetZDO() == null) return;

            if (m_switch != null)
            {
                m_switch.m_onUse = OnUse;             // OnUse(Switch sw, Humanoid user, ItemData item)
                m_switch.m_onHover = Hover;   // Hover()
            }

            // The owner receives hire and upgrade requests. The owner sends the refund back to the
            // client that asked for the hire.
            m_nview.Register<string>("RoV_TrolHire", RPC_Hire);
            m_nview.Register<string>("RoV_TrolRefund", RPC_Refund);
            m_nview.Register("RoV_TrolUpgrade", RPC_Upgrade);

            // The head state is polled rather than pushed, so other clients see an upgrade within
            // about two seconds.
            InvokeRepeating(nameof(UpdateHeads), 0.5f, 2f);
        }

        private void OnDestroy()
        {
            RaisedThrall.UnregisterStation(transform);
        }

        private void UpdateHeads()
        {
            if (m_yagluthHead != null) m_yagluthHead.SetActive(IsUpgraded());
        }

        // Using

        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (player == null) return false;

            if (!TrolRace.IsTrol())
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_trol_head_will_not_shout"));
                return item != null;
            }

            // The upgrade item is recognised by its drop prefab's name. Any other item gets the
            // game's "won't work" message.
            if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == TrolTotem.UpgradeItem)
            {
                return TryUpgrade(player, item);
            }

            if (item != null)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return true;
            }

            // Only a plain use, with no item in hand, opens the store.
            return OpenStore(player);
        }

        private bool TryUpgrade(Player player, ItemDrop.ItemData item)
        {
            // This runs before the progression check, so an upgraded totem never takes a second
            // item. RPC_Upgrade only sets the flag, so both checks live here on the user's client.
            if (IsUpgraded())
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_trol_has_already_had_one"));
                return true;
            }

            if (BossProgressionManager.GetCurrentProgressionState() < TrolTotem.UpgradeProgressionState)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_trol_not_until_one_belonged_has"));
                return true;
            }

            // One item is removed locally before the owner is asked to set the flag.
            player.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC("RoV_TrolUpgrade");
            player.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_trol_totem_wears_king_now"));
            return true;
        }

        // Store

        private bool OpenStore(Player player)
        {
            // The Trader on the same object is the one StoreGui shows.
            Trader trader = GetComponent<Trader>();
            if (trader == null || StoreGui.instance == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_trol_head_has_nothing_say"));
                return false;
            }

            StoreGui.instance.Show(trader);
            return true;
        }

        /// <summary>
        /// The checks run locally first, and RPC_Hire repeats the cap and upgrade checks on the
        /// owner. If the owner rejects the hire, it sends RoV_TrolRefund back.
        /// </summary>
        public void HireFromStore(string troopId)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            TrolTotem.Troop troop = TrolTotem.Find(troopId);
            if (troop == null) return;

            // An upgrade-only troop is ignored without any message until the totem is upgraded.
            if (troop.NeedsUpgrade && !IsUpgraded()) return;

            // CountGroups counts distinct warband tags among the thralls bound here. For example,
            // with MaxTroops at 5 and five tags present, the hire stops here.
            if (CountGroups() >= TrolTotem.MaxTroops)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_trol_five_warbands_all_can_shout"));
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            if (CountCoins(inventory) < troop.Price)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_not_enough_coins"));
                return;
            }

            // Coins are taken before the RPC is sent. If the owner turns the hire down, RPC_Refund
            // returns troop.Price.
            TakeCoins(inventory, troop.Price);

            m_nview.InvokeRPC("RoV_TrolHire", troop.Id);
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trol_answers", troop.Display));
        }

        /// <summary>
        /// Adds up the stack sizes of all matching items. For example, stacks of 30 and 45 give 75.
        /// </summary>
        private static int CountCoins(Inventory inventory)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null) continue;
                if (item.m_dropPrefab.name != CoinsPrefab) continue;
                total += item.m_stack;
            }

            return total;
        }

        private static void TakeCoins(Inventory inventory, int amount)
        {
            // The loop walks a copy of the list because RemoveItem changes the inventory while it
            // runs. For example, taking 50 from stacks of 30 and 45 removes the whole 30, then 20
            // of the 45, leaving 25.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (amount <= 0) return;
                if (item == null || item.m_dropPrefab == null) continue;
                if (item.m_dropPrefab.name != CoinsPrefab) continue;

                int take = Mathf.Min(amount, item.m_stack);
                inventory.RemoveItem(item, take);
                amount -= take;
            }
        }
        private void RPC_Hire(long sender, string troopId)
        {
            // The request is ignored unless this peer owns the ZDO, which keeps the counter and
            // the spawning in one place.
            if (!m_nview.IsOwner()) return;

            TrolTotem.Troop troop = TrolTotem.Find(troopId);
            if (troop == null) return;
            // The checks are repeated because other players may have hired in the meantime. A
            // rejection goes only to the sender.
            if (CountGroups() >= TrolTotem.MaxTroops || (troop.NeedsUpgrade && !IsUpgraded()))
            {
                m_nview.InvokeRPC(sender, "RoV_TrolRefund", troopId);
                return;
            }

            // The counter starts at 0 and is shared by all troop ids. For example, hiring troop x
            // gives the tag "x#1", and hiring troop y next gives "y#2".
            int group = m_nview.GetZDO().GetInt(KeyNextGroup, 0) + 1;
            m_nview.GetZDO().Set(KeyNextGroup, group);
            string tag = troopId + "#" + group;

            foreach (KeyValuePair<string, int> member in troop.Members)
            {
                // A member without a hired name, or without a prefab in ZNetScene, is skipped, so
                // a warband can arrive with fewer members.
                string hired = TrolTotem.HiredNameFor(member.Key);
                if (hired == null) continue;

                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hired) : null;
                if (prefab == null)
                {
                    Jotunn.Logger.LogWarning("[Trol] No '" + hired + "' in ZNetScene; part of " +
                                             troop.Display + " did not arrive.");
                    continue;
                }

                // member.Value is the number of creatures of that kind to spawn.
                for (int i = 0; i < member.Value; i++)
                {
                    SpawnOne(prefab, tag);
                }
            }
        }

        // The owner turned the warband down: the coins paid at the store go back to the player.
        private void RPC_Refund(long sender, string troopId)
        {
            Player player = Player.m_localPlayer;
            // Runs on the hiring client, and accepts only a refund sent by the peer that currently
            // owns the ZDO.
            if (player == null || player.GetInventory() == null || !m_nview.IsValid() || sender != m_nview.GetZDO().GetOwner()) return;

            TrolTotem.Troop troop = TrolTotem.Find(troopId);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinsPrefab) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (troop == null || drop == null) return;

            // Builds a coin stack of troop.Price from the ObjectDB prefab. If AddItem fails, the
            // coins are dropped at the player's position instead.
            ItemDrop.ItemData coins = drop.m_itemData.Clone();
            coins.m_dropPrefab = prefab;
            coins.m_stack = troop.Price;
            if (!player.GetInventory().AddItem(coins))
                ItemDrop.DropItem(coins, troop.Price, player.transform.position, Quaternion.identity);

            // The refund reuses the warband-limit message.
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trol_five_warbands_all_can_shout"));
        }

        private void SpawnOne(GameObject prefab, string group)
        {
            // With y set to zero, the offset is a random horizontal point no more than 3 units
            // from the totem, and the spawn is lifted 0.5 units.
            Vector3 offset = UnityEngine.Random.insideUnitSphere * 3f;
            offset.y = 0f;
            Vector3 pos = transform.position + offset + Vector3.up * 0.5f;

            GameObject spawned = Object.Instantiate(prefab, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));

            ZNetView znv = spawned.GetComponent<ZNetView>();
            if (znv != null && znv.IsValid())
            {
                // The group tag is stored in the spawned creature's ZDO, which is where GroupOf
                // reads it back for CountGroups.
                znv.GetZDO().Set(TrolTotem.KeyGroup, group);
            }

            RaisedThrall thrall = spawned.GetComponent<RaisedThrall>();
            // Binding to the totem's position is what makes RaisedThrall.BoundTo return this
            // thrall in CountGroups.
            if (thrall != null) thrall.Bind(transform.position);
        }

        private void RPC_Upgrade(long sender)
        {
            if (!m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(KeyUpgraded, true);
        }

        public bool IsUpgraded()
        {
            // Returns false when the view is missing or invalid, so the head stays hidden and
            // upgrade-only troops stay locked.
            return m_nview != null && m_nview.IsValid() &&
                   m_nview.GetZDO().GetBool(KeyUpgraded, false);
        }

        private static string GroupOf(RaisedThrall thrall)
        {
            ZNetView znv = thrall != null ? thrall.GetComponent<ZNetView>() : null;
            if (znv == null || !znv.IsValid()) return null;

            string group = znv.GetZDO().GetString(TrolTotem.KeyGroup, "");
            // An empty tag and a missing tag both give null, so untagged thralls bound here are
            // not counted.
            return string.IsNullOrEmpty(group) ? null : group;
        }
        public int CountGroups()
        {
            // Distinct tags are counted, not creatures. For example, three thralls all tagged
            // "x#1" count as one group.
            HashSet<string> groups = new HashSet<string>();
            foreach (RaisedThrall thrall in RaisedThrall.BoundTo(transform.position))
            {
                string group = GroupOf(thrall);
                if (group != null) groups.Add(group);
            }
            return groups.Count;
        }
        private string Hover()
        {
            string status = ModText.Get("rov_hover_trol_warbands", CountGroups(), TrolTotem.MaxTroops);

            // The upgrade hint is added only until the upgrade. The combined text is localized in
            // one call.
            if (!IsUpgraded())
            {
                status += ModText.Get("rov_hover_trol_yagluth_drop_hand_buys_king");
            }

            status += ModText.Get("rov_hover_trol_call_warbands");
            return Localization.instance.Localize(TrolTotem.PieceDisplayName + " (" + status + ")");
        }
    }
}

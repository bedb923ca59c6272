/*
 * Runs a planted grove that matures after two hours of ZNet time, counted from the stamp the first
 * owner writes at Awake. Once grown, it spawns a bee swarm, fills its container with honey and
 * spends stored fertilizer to grow nearby plants. Plant time, fertilizer count and last honey time
 * all live on the ZDO. Honey rate, capacity and item are read from the vanilla beehive in Awake,
 * with fallbacks. Players feed fertilizer through the Switch, which sends an RPC that only the
 * owner applies. The 1-second timer updates the models on every peer and runs bees, honey and a
 * once-a-minute fertilizing round on the owner only.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Text = RacesOfValheim.ModText;
using UnityEngine;

namespace RacesOfValheim
{
    // Heartwood Grove behaviour. Honey rates are read off the vanilla beehive prefab at
    // runtime rather than restated as constants. Growing state lives in ZDO data slots, so
    // the grove picks up where it left off after a quit; the owner's 1-second timer drives
    // honey production and, once a minute, fertilizing nearby plants.
    public class GroveBehaviour : MonoBehaviour
    {
        public Switch m_switch;
        public Container m_container;
        public GameObject m_youngModel;
        public GameObject m_grownModel;

        private const string KeyPlanted = "RoV_grovePlanted";
        private const string KeyFertilizer = "RoV_groveFert";
        private const string KeyHoneyTime = "RoV_groveHoneyTime";

        /// <summary>
        /// The maximum number of fertilizer units the grove stores, checked both in Use and in
        /// RPC_Feed.
        /// </summary>
        private const int FertilizerCapacity = 20;
        /// <summary>
        /// Two hours of ZNet time from the planted stamp until the grove counts as grown.
        /// </summary>
        private const double GrowSeconds = 7200d;

        // Container.Save is not public; invoked after honey is added to persist the chest.
        private static readonly MethodInfo ContainerSaveMethod =
            AccessTools.Method(typeof(Container), "Save");

        private ZNetView m_nview;
        private GameObject m_bees;
        private GameObject m_honeyPrefab;
        /// <summary>
        /// These defaults stay in force when the beehive or its values cannot be read.
        /// </summary>
        private float m_secPerHoney = 1200f;
        private int m_honeyCapacity = 20;
        /// <summary>
        /// Counts timer calls, not game seconds. It is not saved, so it restarts at zero after a
        /// reload or a change of owner.
        /// </summary>
        private float m_fertilizeTimer;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return;
            }

            if (m_switch != null)
            {
                m_switch.m_onUse = OnUse;
                m_switch.m_onHover = Hover;
            }

            m_nview.Register("RoV_GroveFeed", RPC_Feed);
            ReadHoneyRates();

            // Each stamp is written only if it is still zero, so a reload keeps the original
            // planting and honey times.
            if (m_nview.IsOwner())
            {
                if (m_nview.GetZDO().GetLong(KeyPlanted, 0L) == 0L)
                {
                    m_nview.GetZDO().Set(KeyPlanted, ZNet.instance.GetTime().Ticks);
                }
                if (m_nview.GetZDO().GetLong(KeyHoneyTime, 0L) == 0L)
                {
                    m_nview.GetZDO().Set(KeyHoneyTime, ZNet.instance.GetTime().Ticks);
                }
            }

            InvokeRepeating(nameof(UpdateGrove), 1f, 1f);
        }

        /// <summary>
        /// The swarm is a separate object this peer spawned, so it is removed along with the grove.
        /// </summary>
        private void OnDestroy()
        {
            if (m_bees != null)
            {
                Destroy(m_bees);
            }
        }

        // Per-hive honey rates come off the vanilla beehive prefab, so a future balance patch
        // to the stock item carries to the grove unchanged. The grove's capacity is five
        // hives' worth, kept as a five multiplier on whatever the stock per-hive capacity
        // reads as.
        private void ReadHoneyRates()
        {
            Beehive source = TrentaConfig.FindVanillaBeehive();
            if (source != null)
            {
                if (source.m_secPerUnit > 0f)
                {
                    m_secPerHoney = source.m_secPerUnit;
                }
                if (source.m_maxHoney > 0)
                {
                    // For example, a stock capacity of 4 would give the grove 20.
                    m_honeyCapacity = source.m_maxHoney * 5;
                }
                if (source.m_honeyItem != null)
                {
                    m_honeyPrefab = source.m_honeyItem.gameObject;
                }
            }
            else
            {
                Jotunn.Logger.LogWarning("[Trenta] Heartwood Grove: no vanilla beehive; falling back to default honey rates.");
            }

            // A hive without a honey item still lets the grove use the ObjectDB "Honey" prefab.
            if (m_honeyPrefab == null && ObjectDB.instance != null)
            {
                m_honeyPrefab = ObjectDB.instance.GetItemPrefab("Honey");
            }

            if (m_honeyPrefab == null)
            {
                Jotunn.Logger.LogWarning("[Trenta] Heartwood Grove: no honey prefab found; this grove will never produce honey.");
                return;
            }

            Jotunn.Logger.LogInfo(string.Format(
                "[Trenta] Heartwood Grove: honey every {0:0}s, capacity {1} " +
                "(rates {2}).",
                m_secPerHoney,
                m_honeyCapacity,
                source != null ? "read from the vanilla beehive" : "defaulted"));
        }

        private void UpdateGrove()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            bool grown = IsGrown();
            // Visuals run on every peer; the rest is owner-only.
            if (m_youngModel != null)
            {
                m_youngModel.SetActive(!grown);
            }
            if (m_grownModel != null)
            {
                m_grownModel.SetActive(grown);
            }

            if (!m_nview.IsOwner())
            {
                return;
            }
            // A growing grove does nothing beyond its visuals: no bees, no honey and no
            // fertilizing.
            if (!grown)
            {
                return;
            }

            EnsureBees();
            TickHoney();

            // Increases by one per call, so with the 1-second repeat TickFertilize runs about once
            // every 60 seconds.
            m_fertilizeTimer++;
            if (m_fertilizeTimer >= 60f)
            {
                m_fertilizeTimer = 0f;
                TickFertilize();
            }
        }

        // Spawned once on the owner when the grove has grown.
        private void EnsureBees()
        {
            // Keeps a single swarm per grove on this peer.
            if (m_bees != null)
            {
                return;
            }
            m_bees = TrentaHornetSwarm.SpawnAtAnchor(transform, 8f);
        }

        private void TickFertilize()
        {
            if (GetFertilizer() <= 0)
            {
                return;
            }

            // Collider order decides which plant is tried first. The round stops after the first
            // plant that grows, so it spends at most one unit.
            Collider[] hits = Physics.OverlapSphere(transform.position, 8f);
            foreach (Collider col in hits)
            {
                if (col == null)
                {
                    continue;
                }
                if (TrentaComposter.TryGrow(col.gameObject) == TrentaComposter.GrowOutcome.Grown)
                {
                    SetFertilizer(GetFertilizer() - 1);
                    return;
                }
            }
        }

        // One honey per m_secPerHoney elapsed goes into the chest, counted off the chest's
        // contents against the capacity.
        private void TickHoney()
        {
            if (m_honeyPrefab == null || m_container == null)
            {
                return;
            }

            long lastTicks = m_nview.GetZDO().GetLong(KeyHoneyTime, 0L);
            // A zero stamp means no honey clock was started, so nothing is produced.
            if (lastTicks == 0L)
            {
                return;
            }

            DateTime now = ZNet.instance.GetTime();
            double seconds = (now - new DateTime(lastTicks)).TotalSeconds;
            if (seconds < m_secPerHoney)
            {
                return;
            }

            Inventory inventory = m_container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            int added = 0;
            bool full = false;
            // Example: with 1200 seconds per honey and 3000 elapsed, two honey are added and 600
            // seconds remain. The stamp becomes now minus 600, so the partial progress carries
            // over.
            while (seconds >= m_secPerHoney)
            {
                if (CountHoney(inventory) >= m_honeyCapacity || !inventory.AddItem(m_honeyPrefab, 1))
                {
                    full = true;
                    break;
                }
                seconds -= m_secPerHoney;
                added++;
            }

            if (full)
            {
                // When full, the stamp resets to now, so time spent full does not bank honey for
                // later.
                m_nview.GetZDO().Set(KeyHoneyTime, now.Ticks);
            }
            else
            {
                m_nview.GetZDO().Set(KeyHoneyTime, now.AddSeconds(-seconds).Ticks);
            }

            // The chest is saved only when something was added.
            if (added > 0 && ContainerSaveMethod != null)
            {
                ContainerSaveMethod.Invoke(m_container, null);
            }
        }

        private int CountHoney(Inventory inventory)
        {
            if (m_honeyPrefab == null)
            {
                return 0;
            }
            ItemDrop drop = m_honeyPrefab.GetComponent<ItemDrop>();
            // Honey is matched by the shared item name, so every stack counts wherever it sits in
            // the chest.
            string shared = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name
                : null;
            if (shared == null)
            {
                return 0;
            }

            int total = 0;
            foreach (ItemDrop.ItemData slot in inventory.GetAllItems())
            {
                if (slot != null && slot.m_shared != null && slot.m_shared.m_name == shared)
                {
                    total += slot.m_stack;
                }
            }
            return total;
        }

        // ComposterBehaviour.OnUse's rule: true on anything that isn't an accepted load, so
        // vanilla Use() never gets a turn.
        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            return Use(user, item) || item != null;
        }

        /// <summary>
        /// Feeding is allowed while the grove is still growing; only the message for an empty press
        /// differs by growth.
        /// </summary>
        private bool Use(Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null)
            {
                return false;
            }
            Inventory inventory = user.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            // With nothing in hand, the first fertilizer in the bag is used.
            item ??= FindFertilizer(inventory);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, IsGrown()
                    ? Text.Get("rov_msg_trenta_nothing_feed_wants_fertilizer")
                    : Text.Get("rov_msg_trenta_still_growing_minutes", MinutesLeft()));
                return false;
            }
            // Reached only when the player used a held item that is not fertilizer.
            if (!TrentaComposter.IsFertilizer(item))
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return false;
            }
            // This is a local check; RPC_Feed checks again on the owner.
            if (GetFertilizer() >= FertilizerCapacity)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return false;
            }

            user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
            // The item is removed before the owner applies the feed, and RPC_Feed adds exactly one
            // unit.
            inventory.RemoveItem(item, 1);
            m_nview.InvokeRPC("RoV_GroveFeed");
            return true;
        }

        private ItemDrop.ItemData FindFertilizer(Inventory inventory)
        {
            foreach (ItemDrop.ItemData slot in inventory.GetAllItems())
            {
                if (TrentaComposter.IsFertilizer(slot))
                {
                    return slot;
                }
            }
            return null;
        }

        private void RPC_Feed(long sender)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }
            int current = GetFertilizer();
            // Checked again here because the count on the owner can differ from what the sender
            // saw.
            if (current >= FertilizerCapacity)
            {
                return;
            }
            SetFertilizer(current + 1);
        }

        private string Hover()
        {
            if (!IsGrown())
            {
                return Text.Get("rov_hover_trenta_grove_growing", "$rov_piece_trenta_heartwoodgrove_name", MinutesLeft());
            }
            return Text.Get("rov_hover_trenta_grove_grown", "$rov_piece_trenta_heartwoodgrove_name", "$rov_item_trenta_fertilizer_name", GetFertilizer(), FertilizerCapacity, HoneyStatus());
        }

        private string HoneyStatus()
        {
            if (m_honeyPrefab == null)
            {
                return Text.Get("rov_hover_trenta_honey_none");
            }

            Inventory inventory = m_container != null ? m_container.GetInventory() : null;
            int held = inventory != null ? CountHoney(inventory) : 0;
            // For example, 7 held against a capacity of 20 reads "7/20".
            string count = string.Format("{0}/{1}", held, m_honeyCapacity);
            if (held >= m_honeyCapacity)
            {
                return Text.Get("rov_hover_trenta_honey_full", count);
            }

            long lastTicks = m_nview.GetZDO().GetLong(KeyHoneyTime, 0L);
            if (lastTicks == 0L || ZNet.instance == null)
            {
                return count;
            }

            double left = m_secPerHoney - (ZNet.instance.GetTime() - new DateTime(lastTicks)).TotalSeconds;
            // If honey is overdue and not yet ticked, left is negative and Max reports 1 minute.
            return Text.Get("rov_hover_trenta_honey_next", count, Mathf.Max(1, Mathf.CeilToInt((float)left / 60f)));
        }

        public bool IsGrown()
        {
            // False whenever the view is invalid or the planted stamp is zero, because
            // SecondsSincePlanted returns 0 then.
            return SecondsSincePlanted() >= GrowSeconds;
        }

        private double SecondsSincePlanted()
        {
            if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
            {
                return 0.0;
            }
            long ticks = m_nview.GetZDO().GetLong(KeyPlanted, 0L);
            if (ticks == 0L)
            {
                return 0.0;
            }
            return (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
        }

        private int MinutesLeft()
        {
            // Example: 7200 minus 1800 seconds since planting leaves 5400, which is 90 minutes.
            double left = GrowSeconds - SecondsSincePlanted();
            return Mathf.Max(1, Mathf.CeilToInt((float)left / 60f));
        }

        private int GetFertilizer()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return 0;
            }
            return m_nview.GetZDO().GetInt(KeyFertilizer, 0);
        }

        private void SetFertilizer(int value)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                // The value is clamped so the count never goes below zero.
                m_nview.GetZDO().Set(KeyFertilizer, Mathf.Max(0, value));
            }
        }
    }
}

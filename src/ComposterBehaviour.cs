/*
 * Takes raw flesh one item at a time and stores the running flesh value and a seal timestamp on
 * the piece's ZDO. After a fixed rot time it pays out one stack of Fertilizer. The machine's state
 * is never stored: GetState works it out from the flesh total against capacity and from the
 * seconds since the seal stamp. Player presses go through the Switch callbacks, which check and
 * consume items locally and then send RPCs whose handlers act only on the ZDO owner. A
 * once-a-second timer swaps the visible models to match the state, and destroying the piece while
 * Ready drops the output.
 */
using System;
using HarmonyLib;
using Text = RacesOfValheim.ModText;
using UnityEngine;

namespace RacesOfValheim
{
    // Composter: feed it raw flesh, seal it, and it rots that down. Built as a little machine
    // rather than an ordinary chest so the player can see one is working:
    //
    //   filling     -> accepting raw flesh, lid up
    //   composting  -> full and sealed, rotting
    //   ready       -> contents swapped, waiting on a tap to hand out Fertilizer
    //
    // State lives in this piece's own ZDO data slots. Rot time is kept in real seconds
    // counted off ZNet.GetTime(), so the output and the status line describe the same moment.
    public class ComposterBehaviour : MonoBehaviour
    {
        /// <summary>
        /// GetState recomputes this on every call from the two ZDO slots, so all peers agree
        /// without syncing an enum.
        /// </summary>
        public enum State
        {
            Filling,
            Composting,
            Ready,
        }

        // Flesh value one crate holds before it seals.
        public float m_capacity = 100f;

        // Seconds one sealed crate rots.
        public float m_compostSeconds = 2400f;

        // Whole Fertilizer items handed back when a crate is opened.
        public int m_yield = 20;

        public Switch m_switch;
        public GameObject m_topObject;
        public GameObject m_fermentingObject;
        public GameObject m_readyObject;
        public Transform m_outputPoint;
        public EffectList m_addedEffects;
        public EffectList m_tapEffects;
        public EffectList m_spawnEffects;

        /// <summary>
        /// KeyFlesh holds the float flesh total. KeySealed holds the ZNet-time ticks when the crate
        /// reached capacity, and 0 means it is not sealed.
        /// </summary>
        private const string KeyFlesh = "RoV_compostFlesh";
        private const string KeySealed = "RoV_compostSealed";

        private ZNetView m_nview;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null)
            {
                m_nview = GetComponentInParent<ZNetView>();
            }
            // Without a view or ZDO the piece does nothing: no callbacks, RPCs, destroy hook or
            // timer are set up.
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return;
            }

            if (m_switch != null)
            {
                // These replace whatever callbacks the Switch already had, so presses and hover
                // text come only from this component.
                m_switch.m_onUse = OnUse;
                m_switch.m_onHover = Hover;
            }

            // Both handlers check IsOwner themselves, so only the ZDO owner writes flesh and seal
            // values.
            m_nview.Register<string>("RoV_CompostAdd", RPC_Add);
            m_nview.Register("RoV_CompostTap", RPC_Tap);

            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt == null)
            {
                wnt = GetComponentInParent<WearNTear>();
            }
            if (wnt != null)
            {
                // Hooked so a Ready crate that is destroyed still drops its Fertilizer.
                wnt.m_onDestroyed += OnDestroyed;
            }

            // Only updates visuals; the rot timing itself is read from ZNet time and does not
            // depend on this tick.
            InvokeRepeating(nameof(UpdateComposter), 1f, 1f);
        }

        // Return true on anything that isn't an accepted fuel load so vanilla's Use() never
        // gets a turn on the gameObject the Switch sits on.
        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            // Use reassigns only its own parameter, so this item is still the caller's. A plain
            // press that fails returns false, while a failed press with an item in hand returns
            // true.
            return Use(user, item) || item != null;
        }

        private bool Use(Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null)
            {
                return false;
            }

            State state = GetState();
            // When Ready, any press taps the crate and the held item is ignored.
            if (state == State.Ready)
            {
                m_nview.InvokeRPC("RoV_CompostTap");
                return true;
            }
            if (state == State.Composting)
            {
                user.Message(MessageHud.MessageType.Center, Text.Get("rov_msg_trenta_still_rotting_minutes", MinutesLeft()));
                // While Composting nothing can be added; the press only reports the minutes left.
                return false;
            }

            Inventory inventory = user.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            // The item passed in first, then anywhere in the bag, so the plain E press works
            // too.
            item ??= FindFlesh(inventory);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, Text.Get("rov_msg_trenta_no_raw_flesh_rot"));
                return false;
            }

            // The prefab name rather than the item is sent, so the owner recomputes the flesh
            // value itself.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (AswidBloodRefinery.FleshValue(prefab) <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return false;
            }

            user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
            // One item leaves the bag here, before the owner applies the RPC.
            inventory.RemoveItem(item, 1);
            m_nview.InvokeRPC("RoV_CompostAdd", prefab);
            return true;
        }

        private ItemDrop.ItemData FindFlesh(Inventory inventory)
        {
            // Returns the first item in inventory order whose drop prefab has a positive flesh
            // value.
            foreach (ItemDrop.ItemData slot in inventory.GetAllItems())
            {
                if (slot == null || slot.m_dropPrefab == null)
                {
                    continue;
                }
                if (AswidBloodRefinery.FleshValue(slot.m_dropPrefab.name) > 0)
                {
                    return slot;
                }
            }
            return null;
        }

        private void RPC_Add(long sender, string prefabName)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }
            // A crate that is sealed or ready takes nothing more.
            if (GetState() != State.Filling)
            {
                return;
            }

            int value = AswidBloodRefinery.FleshValue(prefabName);
            if (value <= 0)
            {
                return;
            }

            // Overflow is discarded. For example, with capacity 100, a total of 90 and a value of
            // 25, the total becomes 100, not 115, and the crate seals.
            float flesh = Mathf.Min(m_capacity, GetFlesh() + value);
            SetFlesh(flesh);
            if (flesh >= m_capacity)
            {
                // The seal stamp and the full total are written in the same call, so GetState
                // moves straight from Filling to Composting.
                m_nview.GetZDO().Set(KeySealed, ZNet.instance.GetTime().Ticks);
            }

            if (m_addedEffects != null)
            {
                m_addedEffects.Create(transform.position, transform.rotation, null, 1f);
            }
        }

        private void RPC_Tap(long sender)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }
            if (GetState() != State.Ready)
            {
                return;
            }

            // Empty the crate first, then hand out the output.
            SetFlesh(0f);
            m_nview.GetZDO().Set(KeySealed, 0L);
            Produce();
        }

        private void Produce()
        {
            // If Fertilizer or the output point is missing, nothing spawns.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Fertilizer") : null;
            if (prefab == null || m_outputPoint == null)
            {
                return;
            }

            if (m_tapEffects != null)
            {
                m_tapEffects.Create(transform.position, transform.rotation, null, 1f);
            }
            if (m_spawnEffects != null)
            {
                m_spawnEffects.Create(m_outputPoint.position, m_outputPoint.rotation, null, 1f);
            }

            // A single drop object carries the whole yield as one stack, and OnCreateNew runs
            // after the stack size is set.
            GameObject drop = UnityEngine.Object.Instantiate(prefab, m_outputPoint.position, m_outputPoint.rotation);
            ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                itemDrop.m_itemData.m_stack = m_yield;
                ItemDrop.OnCreateNew(itemDrop);
            }
        }

        private void OnDestroyed()
        {
            if (m_nview == null || !m_nview.IsOwner())
            {
                return;
            }

            // The state is captured before the reset, because zeroing the flesh would make
            // GetState report Filling.
            State state = GetState();
            SetFlesh(0f);
            m_nview.GetZDO().Set(KeySealed, 0L);

            if (state != State.Ready)
            {
                return;
            }

            // A machine full of unclaimed output shouldn't evaporate with the plot.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Fertilizer") : null;
            if (prefab == null)
            {
                return;
            }

            // The drop appears half a metre above the piece with a random yaw and does not use
            // m_outputPoint.
            Vector3 position = transform.position + Vector3.up * 0.5f;
            GameObject drop = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                itemDrop.m_itemData.m_stack = m_yield;
                ItemDrop.OnCreateNew(itemDrop);
            }
        }

        public State GetState()
        {
            // Example: with capacity 100, a total of 100 and a seal 1000 seconds old, 1000 < 2400
            // gives Composting. At 2400 seconds it gives Ready.
            if (GetFlesh() < m_capacity)
            {
                return State.Filling;
            }
            return SecondsSealed() >= m_compostSeconds ? State.Ready : State.Composting;
        }

        /// <summary>
        /// Runs on every peer; it only reads state and shows exactly one of the three models.
        /// </summary>
        private void UpdateComposter()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            State state = GetState();
            if (m_topObject != null)
            {
                m_topObject.SetActive(state == State.Filling);
            }
            if (m_fermentingObject != null)
            {
                m_fermentingObject.SetActive(state == State.Composting);
            }
            if (m_readyObject != null)
            {
                m_readyObject.SetActive(state == State.Ready);
            }
        }

        private int MinutesLeft()
        {
            // Example: 2400 minus 1000 sealed seconds leaves 1400, which is 23.3 minutes and
            // rounds up to 24.
            double left = m_compostSeconds - SecondsSealed();
            // At least a minute, so a nearly-done crate isn't reported as zero minutes.
            return Mathf.Max(1, Mathf.CeilToInt((float)left / 60f));
        }

        private string Hover()
        {
            string status;
            switch (GetState())
            {
                case State.Composting:
                    status = Text.Get("rov_hover_trenta_rotting_minutes_left", MinutesLeft());
                    break;
                case State.Ready:
                    status = Text.Get("rov_hover_trenta_ready_empty", m_yield, "$rov_item_trenta_fertilizer_name");
                    break;
                default:
                    // While filling, the total is shown floored against capacity, so 99.5 reads as
                    // 99.
                    status = Text.Get("rov_hover_trenta_flesh_feed_raw_flesh", Mathf.Floor(GetFlesh()), m_capacity);
                    break;
            }
            // The piece name token and the status are localized together in one pass.
            return Localization.instance.Localize("$rov_piece_trenta_composter_name (" + status + ")");
        }

        private double SecondsSealed()
        {
            if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
            {
                return 0.0;
            }
            long ticks = m_nview.GetZDO().GetLong(KeySealed, 0L);
            if (ticks == 0L)
            {
                return 0.0;
            }
            // Elapsed ZNet time since the seal; a stamp of 0 counts as no time elapsed.
            return (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
        }

        private float GetFlesh()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return 0f;
            }
            return m_nview.GetZDO().GetFloat(KeyFlesh, 0f);
        }

        private void SetFlesh(float value)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                // The value is clamped so a negative total is never stored.
                m_nview.GetZDO().Set(KeyFlesh, Mathf.Max(0f, value));
            }
        }
    }
}

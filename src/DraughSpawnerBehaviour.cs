/*
 * Manages a placed Draugh body pile: it turns fed items into stored reserves and raises thralls
 * bound to the pile's position. Using the pile runs through the Switch into Use, which picks the
 * held item or the first acceptable inventory item and checks it against the pile's rules. Use
 * then removes the items locally and sends a feed or upgrade RPC. Only the ZDO owner applies those
 * RPCs, writing flesh, the two reserves and the upgrade flag. Every two seconds the owner counts
 * the bound thralls with RaisedThrall.BoundTo, advances a respawn timer and raises at most one
 * thrall per timer cycle, an elite before a normal one. When WearNTear destroys the pile, its
 * thralls are marked orphaned and its stored values are zeroed.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// A body pile: fed flesh and Draugr trophies, it raises Draugr thralls bound to it.
    /// Feeding and upgrading go through RPCs handled by the owner, and the state is kept in the ZDO.
    public class DraughSpawnerBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Assigned on the prefab by DraughSpawner.RegisterPiece; if it is null, Awake wires no use
        /// or hover handlers.
        /// </summary>
        public Switch m_switch;

        /// <summary>
        /// ZDO keys, so every client reading the pile sees the same flesh, reserves and upgrade
        /// state.
        /// </summary>
        private const string KeyFlesh = "RoV_draughFlesh";
        private const string KeyReserve = "RoV_draughReserve";
        private const string KeyReserveElite = "RoV_draughReserveElite";
        private const string KeyUpgraded = "RoV_draughUpgraded";

        private ZNetView m_nview;
        /// <summary>
        /// Kept only on this instance, not in the ZDO, so it restarts from zero on a new owner or a
        /// reload.
        /// </summary>
        private float m_respawnTimer;

        private void OnDestroy()
        {
            // Pairs with RegisterStation in Awake, so RaisedThrall's station set does not keep
            // destroyed piles.
            RaisedThrall.UnregisterStation(transform);
        }

        private void Awake()
        {
            // Registration runs before the ZNetView check, so it happens even when the early
            // return skips the rest of Awake.
            RaisedThrall.RegisterStation(transform);
            m_nview = GetComponent<ZNetView>();
            // Without a ZNetView or ZDO, no handlers, RPCs, destroy hook or update timer are set
            // up.
            if (m_nview == null || m_nview.GetZDO() == null) return;

            if (m_switch != null)
            {
                m_switch.m_onUse = OnUse;
                m_switch.m_onHover = Hover;
            }

            m_nview.Register<string, int>("RoV_DraughFeed", RPC_Feed);
            m_nview.Register("RoV_DraughUpgrade", RPC_Upgrade);

            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null)
                wnt.m_onDestroyed += OnDestroyed;

            // Runs every 2 seconds after a 2-second delay; UpdatePile adds a hard-coded 2 to its
            // timer, so that value and this period must stay equal.
            InvokeRepeating(nameof(UpdatePile), 2f, 2f);
        }

        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            // True when Use fed or upgraded the pile, and also whenever an item was in hand even
            // if it was refused; only an empty-handed use that fed nothing returns false.
            return Use(user, item) || item != null;
        }

        private bool Use(Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null) return false;
            Inventory inventory = user.GetInventory();
            if (inventory == null) return false;

            // With nothing in hand, the first acceptable item in the inventory is used instead.
            if (item == null) item = FindAnyInput(inventory);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_wants_flesh_or_head_one"));
                return false;
            }

            // Items are matched by their drop prefab name, not their display name; an item without
            // a drop prefab is refused silently.
            string name = item.m_dropPrefab == null ? null : item.m_dropPrefab.name;
            if (name == null) return false;

            // This literal matches DraughSpawner.GreaterBoneName; the bone always goes to the
            // upgrade path, never to feeding.
            if (name == "GreaterCursedBone")
                return TryUpgrade(user, inventory, item);

            if (name == "TrophyDraugrElite" && !IsUpgraded())
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_this_pile_keeps_no_officers"));
                return false;
            }

            // Accepts either Draugr trophy or any item whose FleshValue is above zero.
            if (name != DraughSpawner.TrophyDraugr && name != DraughSpawner.TrophyDraugrElite
                && AswidBloodRefinery.FleshValue(name) <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return false;
            }

            bool elite = name == DraughSpawner.TrophyDraugrElite;
            // Elite trophies are checked against the elite reserve cap of 3; everything else is
            // refused once the normal reserve holds 5, even though leftover flesh could still
            // accumulate.
            if (elite ? GetReserveElite() >= DraughSpawner.ReserveCapElite : IsFull())
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return false;
            }

            if (elite)
            {
                // Take only as many Elite trophies as the reserve has room for.
                int need = DraughSpawner.ReserveCapElite - GetReserveElite();
                // Example: with 1 elite in reserve, 2 are needed, so a stack of 5 gives up 2 and
                // keeps 3.
                int eliteAmount = Mathf.Min(Mathf.Max(1, item.m_stack), need);
                user.Message(MessageHud.MessageType.Center, $"$msg_added {item.m_shared.m_name} x{eliteAmount}");
                inventory.RemoveItem(item, eliteAmount);
                m_nview.InvokeRPC("RoV_DraughFeed", name, eliteAmount);
                return true;
            }
            // Non-elite inputs are taken as a whole stack; any flesh beyond what the reserve can
            // hold is kept as stored flesh by RPC_Feed.
            int amount = Mathf.Max(1, item.m_stack);
            user.Message(MessageHud.MessageType.Center, $"$msg_added {item.m_shared.m_name} x{amount}");
            inventory.RemoveItem(item, amount);
            // The items are removed locally before the RPC, and only the owner applies the feed.
            m_nview.InvokeRPC("RoV_DraughFeed", name, amount);
            return true;
        }

        /// An empty-handed use feeds the first item in the inventory the pile will take.
        private ItemDrop.ItemData FindAnyInput(Inventory inventory)
        {
            // Follows GetAllItems order and returns the first match; elite trophies count only on
            // an upgraded pile.
            foreach (ItemDrop.ItemData data in inventory.GetAllItems())
            {
                if (data == null || data.m_dropPrefab == null) continue;
                string name = data.m_dropPrefab.name;
                if (name == DraughSpawner.TrophyDraugr) return data;
                if (name == DraughSpawner.TrophyDraugrElite && IsUpgraded()) return data;
                if (AswidBloodRefinery.FleshValue(name) > 0) return data;
            }
            return null;
        }

        private bool TryUpgrade(Humanoid user, Inventory inventory, ItemDrop.ItemData item)
        {
            // An already upgraded pile refuses the bone before progression is checked, and the
            // bone is kept.
            if (IsUpgraded())
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_has_already_had_one"));
                return false;
            }
            // Below progression state 4 the bone is refused and stays in the inventory.
            if (BossProgressionManager.GetCurrentProgressionState() < DraughSpawner.UpgradeProgressionState)
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_bone_will_not_wake_something"));
                return false;
            }
            // Only one bone is consumed, whatever the stack size.
            inventory.RemoveItem(item, 1);
            m_nview.InvokeRPC("RoV_DraughUpgrade");
            user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_pile_stirs_will_keep_officers"));
            return true;
        }

        private void RPC_Feed(long sender, string prefabName, int count)
        {
            // InvokeRPC with no target is routed to the ZDO owner; this check drops the call
            // anywhere else, so only one machine writes the pile's state.
            if (!m_nview.IsOwner()) return;
            // A count below one is treated as one item.
            if (count < 1) count = 1;

            if (prefabName == DraughSpawner.TrophyDraugrElite)
            {
                // Checked again on the owner; an elite trophy fed to a non-upgraded pile is lost,
                // and the setter clamps the elite reserve at 3.
                if (!IsUpgraded()) return;
                SetReserveElite(GetReserveElite() + count);
                return;
            }

            // A Draugr trophy is worth exactly one thrall's flesh (100); any other item is worth
            // its FleshValue, and a value of zero or less is ignored.
            float value = prefabName == DraughSpawner.TrophyDraugr
                ? DraughSpawner.FleshPerThrall
                : AswidBloodRefinery.FleshValue(prefabName);
            if (value <= 0f) return;

            float flesh = GetFlesh() + value * count;
            // Converts whole 100s into reserve while there is room. Example: 30 stored plus 2
            // items worth 60 makes 150, which gives 1 reserve and leaves 50. With the reserve at
            // 5, flesh keeps accumulating without a cap.
            while (flesh >= DraughSpawner.FleshPerThrall && GetReserve() < DraughSpawner.ReserveCap)
            {
                flesh -= DraughSpawner.FleshPerThrall;
                SetReserve(GetReserve() + 1);
            }
            SetFlesh(flesh);
        }

        private void RPC_Upgrade(long sender)
        {
            if (!m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(KeyUpgraded, true);
        }

        private void UpdatePile()
        {
            // Only the valid owner raises thralls, so two clients never spawn for the same pile.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;

            // Thralls are found by their bound position, so each one counts against the pile at
            // that spot.
            var thralls = RaisedThrall.BoundTo(transform.position);
            int alive = 0;
            int elites = 0;
            foreach (var t in thralls)
            {
                if (t.Kind == DraughSpawner.KindElite) elites++;
                else alive++;
            }

            bool wantsNormal = alive < AliveCap() && GetReserve() > 0;
            bool wantsElite = elites < EliteCap() && GetReserveElite() > 0;
            if (!wantsNormal && !wantsElite)
            {
                // Reset whenever nothing is needed, so a later need waits the full 60 seconds.
                m_respawnTimer = 0f;
                return;
            }

            // Adds 2 per call to match the InvokeRepeating period: 30 calls make 60 seconds.
            m_respawnTimer += 2f;
            if (m_respawnTimer < DraughSpawner.RespawnSeconds) return;
            m_respawnTimer = 0f;

            // At most one thrall per cycle and elites come first, so a pile that needs both raises
            // the normal thrall a cycle later.
            if (wantsElite)
            {
                // The reserve drops only when a spawn succeeded; if the prefab is missing, the
                // reserve stays and the timer starts again.
                if (Spawn(DraughSpawner.ThrallEliteName))
                    SetReserveElite(GetReserveElite() - 1);
            }
            else if (wantsNormal)
            {
                if (Spawn(DraughSpawner.ThrallName))
                    SetReserve(GetReserve() - 1);
            }
        }

        private bool Spawn(string prefabName)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Jotunn.Logger.LogWarning($"[Draugh] No '{prefabName}' in ZNetScene; the pile cannot raise anything."); return false; }
            // A random point within 2 m on the horizontal plane around the pile, placed 0.5 m up
            // and with a random yaw.
            Vector3 offset = Random.insideUnitSphere * 2f;
            offset.y = 0f;
            Vector3 pos = transform.position + offset;
            var go = Object.Instantiate(prefab, pos + Vector3.up * 0.5f, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            RaisedThrall thrall = go.GetComponent<RaisedThrall>();
            if (thrall != null)
                thrall.Bind(transform.position);
            return true;
        }

        private void OnDestroyed()
        {
            // Only the owner orphans the thralls and clears the stored values.
            if (m_nview == null || !m_nview.IsOwner()) return;

            var thralls = RaisedThrall.BoundTo(transform.position);
            foreach (var t in thralls)
                t.MarkOrphaned();

            // The message shows only on the owner's machine and only when at least one thrall was
            // bound.
            if (thralls.Count > 0 && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_pile_broken_will_not_outlast", thralls.Count));

            // Zeroes flesh and both reserves in the ZDO.
            SetFlesh(0f);
            SetReserve(0);
            SetReserveElite(0);
        }

        public bool IsUpgraded()
        {
            // False when the ZNetView is missing or invalid, so caps fall back to the non-upgraded
            // values.
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyUpgraded, false);
        }

        private int AliveCap()
        {
            // 5 normal thralls become 7 after the upgrade, and 0 elites become 3.
            return IsUpgraded() ? DraughSpawner.AliveCapUpgraded : DraughSpawner.AliveCap;
        }

        private int EliteCap()
        {
            return IsUpgraded() ? DraughSpawner.EliteCapUpgraded : DraughSpawner.EliteCap;
        }

        private bool IsFull()
        {
            return GetReserve() >= DraughSpawner.ReserveCap;
        }

        private string Hover()
        {
            var thralls = RaisedThrall.BoundTo(transform.position);
            int alive = 0;
            int elites = 0;
            foreach (var t in thralls)
            {
                if (t.Kind == DraughSpawner.KindElite) elites++;
                else alive++;
            }

            // Flesh is floored for display, so 49.7 shows as 49.
            string info = ModText.Get("rov_hover_draugh_flesh_risen_waiting", Mathf.Floor(GetFlesh()), DraughSpawner.FleshPerThrall, alive, AliveCap(), GetReserve(), DraughSpawner.ReserveCap);
            if (IsUpgraded())
                info += ModText.Get("rov_hover_draugh_officers_waiting", elites, EliteCap(), GetReserveElite(), DraughSpawner.ReserveCapElite);
            if (m_respawnTimer > 0f)
            {
                // Example: a timer of 40 shows 20 seconds; the Max keeps the display at 1 or more,
                // and a timer of 0 shows no countdown.
                int remaining = Mathf.Max(1, Mathf.CeilToInt(DraughSpawner.RespawnSeconds - m_respawnTimer));
                info += ModText.Get("rov_hover_draugh_next_rises_s", remaining);
            }
            info += ModText.Get("rov_hover_draugh_feed_flesh_or_draugr_s");
            // The whole string, including the piece's $ token, is localized in one call.
            return Localization.instance.Localize(DraughSpawner.PieceDisplayName + " (" + info + ")");
        }

        private float GetFlesh()
        {
            return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(KeyFlesh, 0f) : 0f;
        }

        private void SetFlesh(float value)
        {
            if (m_nview != null && m_nview.IsValid())
                m_nview.GetZDO().Set(KeyFlesh, Mathf.Max(0f, value));
        }

        private int GetReserve()
        {
            return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(KeyReserve, 0) : 0;
        }

        private void SetReserve(int value)
        {
            if (m_nview != null && m_nview.IsValid())
                m_nview.GetZDO().Set(KeyReserve, Mathf.Clamp(value, 0, DraughSpawner.ReserveCap));
        }

        private int GetReserveElite()
        {
            return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(KeyReserveElite, 0) : 0;
        }

        private void SetReserveElite(int value)
        {
            if (m_nview != null && m_nview.IsValid())
                m_nview.GetZDO().Set(KeyReserveElite, Mathf.Clamp(value, 0, DraughSpawner.ReserveCapElite));
        }
    }
}

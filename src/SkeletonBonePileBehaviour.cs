using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// A Skeleton's Bone Pile. Feed it Bone Fragments and the pile raises skeletons under the
    /// Skeleton's command.
    ///
    /// Every 20 Fragments fed buy one more place to raise from, melee first and then archers.
    /// A Greater Cursed Skull upgrades the pile: more places, faster respawn, and room for
    /// rotten skeletons fed with their trophies.
    /// </summary>
    public class SkeletonBonePileBehaviour : MonoBehaviour
    {
        const string KeyBones         = "RoV_skelBones";
        const string KeySlotsMelee    = "RoV_skelSlotsMelee";
        const string KeySlotsRanged   = "RoV_skelSlotsRanged";
        const string KeySlotsRancid   = "RoV_skelSlotsRancid";
        const string KeyUpgraded      = "RoV_skelUpgraded";

        ZNetView m_nview;
        float m_respawnTimer;

        /// <summary>
        /// Use with a free hand: orders the raised skeletons. Use with an item: feeds the pile.
        /// Status stays on the hover text.
        /// </summary>
        bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            return Use(user, item) || item != null;
        }

        public Switch m_switch;

        void Awake()
        {
            // Count as one of the Skeleton's places while standing.
            RaisedThrall.RegisterStation(transform);

            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || m_nview.GetZDO() == null) return;

            if (m_switch != null)
            {
                m_switch.m_onUse   = OnUse;
                m_switch.m_onHover = Hover;
            }

            m_nview.Register<string, int>("RoV_SkelFeed", RPC_Feed);
            m_nview.Register("RoV_SkelUpgrade", RPC_Upgrade);

            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null) wnt.m_onDestroyed += OnDestroyed;

            InvokeRepeating(nameof(UpdatePile), 2f, 2f);
        }

        void OnDestroy()  => RaisedThrall.UnregisterStation(transform);

        /// <summary>
        /// The player's side of feeding: the Bone Fragments, trophies or the Skull come out of
        /// their hand, then the count is raised.
        /// </summary>
        bool Use(Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (player == null) return false;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return false;

            if (item == null) return ToggleGarrison(player);

            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (name == null) return false;

            if (name == "GreaterCursedSkull")
            {
                return TryUpgrade(player, inventory, item);
            }

            int capacity;
            if (name == "TrophySkeletonPoison")
            {
                if (!IsUpgraded())   // only an upgraded pile holds rotten skeletons
                {
                    player.Message(MessageHud.MessageType.Center, ModText.Get(
                        "rov_msg_skeleton_this_pile_cannot_hold_rotten"));
                    return false;
                }
                capacity = RancidCap() - GetSlots("SkeletonRancid");
            }
            else if (name == "BoneFragments")
            {
                capacity = (TotalCap() - PaidSlots()) * SkeletonBonePile.BonesPerSlot
                         - m_nview.GetZDO().GetInt(KeyBones, 0);
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return false;
            }

            if (capacity <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return false;
            }

            int count = Mathf.Min(Mathf.Max(1, item.m_stack), capacity);
            player.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name + " x" + count);
            inventory.RemoveItem(item, count);
            m_nview.InvokeRPC("RoV_SkelFeed", name, count);
            return true;
        }

        /// <summary>
        /// Sends the Skeleton's whole standing force to rest with the pile, or back out
        /// again. Used from a free hand.
        /// </summary>
        bool ToggleGarrison(Player player)
        {
            List<RaisedThrall> mine = RaisedThrall.BoundTo(transform.position);
            if (mine.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get(
                    "rov_msg_skeleton_nothing_standing_yet_wants_bone"));
                return false;
            }

            bool resting = false;
            foreach (RaisedThrall thrall in mine)
            {
                if (thrall.IsFollowing(player)) { resting = true; break; }
            }

            int ordered = 0;
            foreach (RaisedThrall thrall in mine)
            {
                if (thrall.SetFollowing(player, !resting, false)) ordered++;
            }

            if (ordered == 0)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get(
                    "rov_msg_skeleton_these_bones_answer_only_their"));
                return false;
            }

            player.Message(MessageHud.MessageType.Center, resting
                ? ModText.Get("rov_msg_skeleton_return_pile", ordered)
                : ModText.Get("rov_msg_skeleton_rise_follow", ordered));
            return true;
        }

        /// <summary>
        /// Greater Cursed Skull: upgrades the pile once, after the fourth boss.
        /// </summary>
        bool TryUpgrade(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (IsUpgraded())
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get(
                    "rov_msg_skeleton_has_already_had_one"));
                return false;
            }

            if (BossProgressionManager.GetCurrentProgressionState() < SkeletonBonePile.UpgradeProgressionState)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get(
                    "rov_msg_skeleton_skull_will_not_wake_something"));
                return false;
            }

            inventory.RemoveItem(item, 1);
            m_nview.InvokeRPC("RoV_SkelUpgrade");

            player.Message(MessageHud.MessageType.Center, ModText.Get(
                "rov_msg_skeleton_pile_deepens_rotten_will_stand"));
            return true;
        }

        void RPC_Feed(long sender, string prefabName, int count)
        {
            if (!m_nview.IsOwner()) return;
            if (count < 1) count = 1;

            if (prefabName == "TrophySkeletonPoison")
            {
                if (!IsUpgraded()) return;   // the pile can stock no more than it may raise
                SetSlots("SkeletonRancid", Mathf.Min(RancidCap(), GetSlots("SkeletonRancid") + count));
                return;
            }
            if (prefabName != "BoneFragments") return;

            int bones = m_nview.GetZDO().GetInt(KeyBones, 0) + count;
            // A slot pays out once a full 20 bones go in; leftover carries toward the next.
            while (bones >= SkeletonBonePile.BonesPerSlot && PaidSlots() < TotalCap())
            {
                bones -= SkeletonBonePile.BonesPerSlot;
                // Melee first, then the bows.
                if (GetSlots("SkeletonMelee") < MeleeCap()) SetSlots("SkeletonMelee", GetSlots("SkeletonMelee") + 1);
                else SetSlots("SkeletonRanged", GetSlots("SkeletonRanged") + 1);
            }
            m_nview.GetZDO().Set(KeyBones, bones);
        }

        void RPC_Upgrade(long sender)
        {
            if (!m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(KeyUpgraded, true);
        }

        /// <summary>
        /// Raises a new skeleton whenever a slot the Skeleton has paid for stands empty.
        /// The pile owns its own slots and counts what the world actually holds, so a lost
        /// skeleton never needs the pile to be told anything.
        /// </summary>
        void UpdatePile()
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;

            string kind = FirstEmptyKind();
            if (kind == null) { m_respawnTimer = 0f; return; }

            m_respawnTimer += 2f;
            if (m_respawnTimer < RespawnSeconds()) return;
            m_respawnTimer = 0f;

            Spawn(kind);
        }

        /// <summary>The first slot with no living thrall under it, or null if every paid slot stands.</summary>
        string FirstEmptyKind()
        {
            Dictionary<string, int> alive = CountAlive();
            if (alive["SkeletonRancid"] < GetSlots("SkeletonRancid")) return "SkeletonRancid";
            if (alive["SkeletonMelee"] < GetSlots("SkeletonMelee")) return "SkeletonMelee";
            if (alive["SkeletonRanged"] < GetSlots("SkeletonRanged")) return "SkeletonRanged";
            return null;
        }

        /// <summary>Counts standing thralls by kind, for the hover text and the respawn.</summary>
        Dictionary<string, int> CountAlive()
        {
            var counts = new Dictionary<string, int> { { "SkeletonMelee", 0 }, { "SkeletonRanged", 0 }, { "SkeletonRancid", 0 } };
            foreach (RaisedThrall thrall in RaisedThrall.BoundTo(transform.position))
            {
                if (thrall.Kind != null && counts.ContainsKey(thrall.Kind)) counts[thrall.Kind]++;
            }
            return counts;
        }

        void Spawn(string kind)
        {
            string prefabName = kind == "SkeletonRancid" ? "SkeletonThrall_Rancid"
                              : kind == "SkeletonRanged" ? "SkeletonThrall_Ranged"
                              :                            "SkeletonThrall_Melee";
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Skeleton] No '" + prefabName + "' in ZNetScene; the pile cannot raise anything.");
                return;
            }

            Vector3 offset = Random.insideUnitSphere * 2f;
            offset.y = 0f;
            Vector3 position = transform.position + offset + Vector3.up * 0.5f;

            GameObject spawned = Instantiate(prefab, position, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            RaisedThrall thrall = spawned.GetComponent<RaisedThrall>();
            if (thrall != null) thrall.Bind(transform.position);
        }

        /// <summary>Breaking the pile severs the bond: everything it raised falls with it.</summary>
        void OnDestroyed()
        {
            if (m_nview == null || !m_nview.IsOwner()) return;

            List<RaisedThrall> mine = RaisedThrall.BoundTo(transform.position);
            foreach (RaisedThrall thrall in mine)
            {
                thrall.MarkOrphaned();
                thrall.Kill();
            }

            if (mine.Count > 0 && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_skeleton_pile_broken_fall_where_they", mine.Count));
            }
        }

        // ---- Numbers, all derived from what the pile has been fed and what it holds ----

        public bool IsUpgraded() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyUpgraded, false);

        int MeleeCap()         => IsUpgraded() ? SkeletonBonePile.MeleeSlotsUpgraded : SkeletonBonePile.MeleeSlots;
        int RangedCap()        => IsUpgraded() ? SkeletonBonePile.RangedSlotsUpgraded : SkeletonBonePile.RangedSlots;
        int RancidCap()        => IsUpgraded() ? SkeletonBonePile.RancidSlotsUpgraded : SkeletonBonePile.RancidSlots;
        float RespawnSeconds() => IsUpgraded() ? SkeletonBonePile.RespawnSecondsUpgraded : SkeletonBonePile.RespawnSeconds;

        /// <summary>Slots the Skeleton has paid for.</summary>
        int PaidSlots() => GetSlots("SkeletonMelee") + GetSlots("SkeletonRanged");

        /// <summary>Places the pile can raise from once every slot is paid for.</summary>
        int TotalCap() => MeleeCap() + RangedCap();

        string Hover()
        {
            Dictionary<string, int> alive = CountAlive();
            string text = ModText.Get("rov_hover_skeleton_melee_archers_rotten",
                alive["SkeletonMelee"], GetSlots("SkeletonMelee"), MeleeCap(),
                alive["SkeletonRanged"], GetSlots("SkeletonRanged"), RangedCap(),
                alive["SkeletonRancid"], GetSlots("SkeletonRancid"), RancidCap());

            if (!IsUpgraded()) text += ModText.Get("rov_hover_skeleton_needs_greater_cursed_skull");

            int bones = m_nview.GetZDO().GetInt(KeyBones, 0);
            int toNextSlot = TotalCap() - PaidSlots();
            text += toNextSlot > 0
                ? ModText.Get("rov_hover_skeleton_bone_toward_next_places", bones, SkeletonBonePile.BonesPerSlot, toNextSlot)
                : ModText.Get("rov_hover_skeleton_every_place_bought");

            if (m_respawnTimer > 0f)
            {
                int seconds = Mathf.Max(1, Mathf.CeilToInt(RespawnSeconds() - m_respawnTimer));
                text += ModText.Get("rov_hover_skeleton_next_rises_s", seconds);
            }

            text += ModText.Get("rov_hover_skeleton_bone_hand_buy_place_empty");
            return Localization.instance.Localize("$rov_piece_skeleton_bonepile_name (" + text + ")");
        }

        int GetSlots(string kind)
        {
            return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(KeyFor(kind), 0) : 0;
        }

        void SetSlots(string kind, int value)
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(KeyFor(kind), Mathf.Max(0, value));
        }

        static string KeyFor(string kind)
        {
            if (kind == "SkeletonRanged") return KeySlotsRanged;
            if (kind == "SkeletonRancid") return KeySlotsRancid;
            return KeySlotsMelee;
        }
    }
}

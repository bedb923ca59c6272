/*
 * Turns meat into a feed value stored on the trough's ZDO and, on a repeating timer that acts only
 * on the owning client, spawns pack creatures in a fixed order until each kind reaches its cap,
 * paying feed for each spawn. A static list of live troughs lets the console helpers find troughs
 * within 60 m to fill them or force spawns. Players feed through the switch's use callback, which
 * sends an RPC that only the owner applies; a special item plus the Yagluth drop sends an upgrade
 * RPC that switches every cap to its upgraded value. Pack counts come from RaisedThrall by the
 * trough's position rather than from a list kept here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RacesOfValheim
{
    /// <summary>
    /// The pack trough. It takes meat and raises a pack of wolves, ulvs and, once upgraded,
    /// Fenring, all bound to it.
    /// </summary>
    public class FenrirMangiatoiaBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Set from outside this class; Awake replaces its use and hover callbacks only when it is
        /// non-null and the ZDO exists.
        /// </summary>
        public Switch m_switch;

        /// <summary>
        /// ZDO keys, so the feed level and the upgrade flag are shared with every client that loads
        /// the trough.
        /// </summary>
        private const string KeyFeed     = "RoV_fenrirFeed";
        private const string KeyUpgraded = "RoV_fenrirUpgraded";

        /// <summary>
        /// Added in Awake and removed in OnDestroy; NearestTo also prunes entries that Unity
        /// reports as destroyed.
        /// </summary>
        private static readonly List<FenrirMangiatoiaBehaviour> Live = new List<FenrirMangiatoiaBehaviour>();

        private ZNetView m_nview;

        private void Awake()
        {
            // Runs before the ZNetView check, so a trough without a ZDO is still listed;
            // FillNearby and ForceNearby skip entries whose view is invalid.
            Live.Add(this);
            RaisedThrall.RegisterStation(transform);

            m_nview = GetComponent<ZNetView>();
            // Without a ZDO no callbacks, RPCs or timer are set up, so such a trough never feeds
            // or spawns.
            if (m_nview == null || m_nview.GetZDO() == null) return;

            if (m_switch != null)
            {
                m_switch.m_onUse   = OnUse;
                m_switch.m_onHover = Hover;
            }

            // Registered on every client, but both handlers return early unless this client owns
            // the ZDO.
            m_nview.Register<string, int>("RoV_FenrirFeed", RPC_Feed);
            m_nview.Register("RoV_FenrirUpgrade", RPC_Upgrade);

            var wnt = GetComponent<WearNTear>();
            if (wnt != null) wnt.m_onDestroyed += OnDestroyed;

            // Tick adds TickSeconds to m_timer on each call, so the spawn waits are counted in
            // whole ticks of this interval.
            InvokeRepeating(nameof(Tick), FenrirMangiatoia.TickSeconds, FenrirMangiatoia.TickSeconds);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            RaisedThrall.UnregisterStation(transform);
        }

        /// <summary>Closest trough within 60m, or null.</summary>
        public static FenrirMangiatoiaBehaviour NearestTo(Vector3 position)
        {
            FenrirMangiatoiaBehaviour best = null;
            // Starts at 60² = 3600, so only troughs within 60 m qualify; squared distances are
            // compared to avoid square roots.
            float bestD = 60f * 60f;
            // Walks backward so RemoveAt on a destroyed entry does not skip the next one; on equal
            // distance the lower index wins, since it is visited last.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var t = Live[i];
                if (t == null) { Live.RemoveAt(i); continue; }
                float d = Vector3.SqrMagnitude(t.transform.position - position);
                if (d <= bestD) { bestD = d; best = t; }
            }
            return best;
        }

        /// <summary>Fills every trough within 60m of the player with meat.</summary>
        public static void FillNearby(Player player)
        {
            int n = 0;
            foreach (var t in Live)
            {
                if (t == null || t.m_nview == null || !t.m_nview.IsValid()) continue;
                if (Vector3.Distance(t.transform.position, player.transform.position) > 60f) continue;
                // Taking ownership first makes this client the one whose Tick and RPC handlers act
                // on the trough from then on.
                t.m_nview.ClaimOwnership();
                t.SetFeed(FenrirMangiatoia.TankCap);
                n++;
            }
            Console.instance.Print(n == 0 ? "No troughs within 60m." : $"{n} filled to the brim.");
        }

        /// <summary>Every five seconds. Owner-only writes: the feed lives on the ZDO, so every client
        /// sees how full a trough is, but a full pack off four machines would be four packs.</summary>
        private void Tick()
        {
            // Only the owner counts time and spawns, so a trough loaded on several clients raises
            // one pack.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;

            // With nothing short, the timer and the awaited kind are cleared, which makes Hover
            // show the pack as whole.
            if (!NextShort(out var kind, out var prefabName, out var wait, out var cost))
            {
                m_timer = 0f;
                m_waitingFor = null;
                return;
            }

            // A change of kind restarts the wait, so time spent toward a wolf does not carry over
            // to an ulv.
            if (m_waitingFor != kind)
            {
                m_waitingFor = kind;
                m_timer = 0f;
            }

            // The timer does not advance while feed is short: with a 5 s tick and a 30 s wait, six
            // ticks with enough meat are needed.
            if (GetFeed() < cost) return;

            m_timer += FenrirMangiatoia.TickSeconds;
            if (m_timer < wait) return;

            m_timer = 0f;
            // Feed is paid only for a successful spawn; a missing prefab still resets the timer
            // and charges nothing.
            if (Spawn(prefabName)) SetFeed(GetFeed() - cost);
        }

        // The composition, in order: wolves, then ulvs, then Fenring. Each kind takes longer
        // and costs more to feed.
        private bool NextShort(out string kind, out string prefabName, out float wait, out float cost)
        {
            // Kinds are checked in order and the first one under its cap is chosen, so ulvs are
            // raised only once the wolves are full.
            Count(out int wolves, out int ulv, out int fenrir);

            if (wolves < WolfCap()) { kind = "FenrirPackWolf"; prefabName = "FenrirPack_Wolf"; wait = FenrirMangiatoia.WolfSeconds; cost = FenrirMangiatoia.WolfCost; return true; }
            if (ulv    < UlvCap())  { kind = "FenrirPackUlv";  prefabName = "FenrirPack_Ulv";  wait = FenrirMangiatoia.UlvSeconds; cost = FenrirMangiatoia.UlvCost;   return true; }
            if (fenrir < FenrirCap()) { kind = "FenrirPackFenrir"; prefabName = "FenrirPack_Fenrir"; wait = FenrirMangiatoia.FenrirSeconds; cost = FenrirMangiatoia.FenrirCost; return true; }

            // Every output is defaulted because out parameters must be assigned before returning
            // false.
            kind = null; prefabName = null; wait = 0f; cost = 0f;
            return false;
        }

        /// <summary>
        /// Raises up to <paramref name="count"/> thralls at the nearest trough on the spot, in the
        /// roster's order, topping the meat up wherever it runs short.
        /// </summary>
        public static void ForceNearby(Player player, int count)
        {
            var t = NearestTo(player.transform.position);
            if (t == null || t.m_nview == null || !t.m_nview.IsValid())
            {
                Console.instance.Print("No trough within 60m.");
                return;
            }
            // Claimed before writing feed so this client holds the trough's ZDO, as in FillNearby.
            t.m_nview.ClaimOwnership();

            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // Asked again each round, so the kind follows the current counts; the loop ends
                // early once nothing is short.
                if (!t.NextShort(out _, out var prefab, out _, out var cost)) break;

                // Meat is topped up to the cap only when it cannot cover the cost, then the cost
                // is taken as usual.
                if (t.GetFeed() < cost) t.SetFeed(FenrirMangiatoia.TankCap);
                // A failed spawn ends the loop without charging feed.
                if (!t.Spawn(prefab)) break;
                t.SetFeed(t.GetFeed() - cost);
                made++;
            }
            // Restarts the timer so the next Tick begins a fresh wait for whatever kind it finds
            // short.
            t.m_timer = 0f;

            Console.instance.Print(made == 0
                ? "The pack is already whole."
                : $"{made} raised on the spot. The roster picked them, in its own order.");
        }

        private void Count(out int wolves, out int ulv, out int fenrir)
        {
            wolves = ulv = fenrir = 0;
            // Matches by Kind string; thralls of any other kind bound here are not counted toward
            // any cap.
            foreach (var t in RaisedThrall.BoundTo(transform.position))
            {
                if      (t.Kind == "FenrirPackWolf")   wolves++;
                else if (t.Kind == "FenrirPackUlv")    ulv++;
                else if (t.Kind == "FenrirPackFenrir") fenrir++;
            }
        }

        // ---- the actual miracle -----------------------------------------

        /// <summary>
        /// Raises one thrall of the given prefab next to the trough and binds it here.
        /// </summary>
        private bool Spawn(string prefabName)
        {
            // A missing ZNetScene is handled the same way as a missing prefab.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning($"[Fenrir] No '{prefabName}' in ZNetScene; the trough cannot raise anything.");
                return false;
            }

            // With y zeroed the offset lies on a horizontal disc of radius up to 3 m; the 0.5 m
            // lift keeps the spawn above the trough's base.
            var offset = UnityEngine.Random.insideUnitSphere * 3f;
            offset.y = 0f;
            var pos = transform.position + offset + Vector3.up * 0.5f;

            // The integer overload of Random.Range gives a whole-degree yaw from 0 to 359.
            var go      = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            var thrall  = go.GetComponent<RaisedThrall>();
            // A prefab without RaisedThrall is still spawned and reported as success, but it is
            // not bound, so Count never sees it.
            if (thrall != null) thrall.Bind(transform.position);
            return true;
        }

        // ---- feeding ----------------------------------------------------

        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            // With an item in hand the use always counts as handled, even when the item does not fit.
            return Use(user, item) || item != null;
        }

        private bool Use(Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null) return false;
            var inv = user.GetInventory();
            if (inv == null) return false;

            // With an empty hand the first meat or upgrade item in inventory order is used.
            if (item == null)
            {
                item = FindAnyInput(inv);
                if (item == null)
                {
                    user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_wants_meat_any_meat"));
                    return false;
                }
            }

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefabName == null) return false;

            // The upgrade item goes its own way and is never treated as meat.
            if (prefabName == "GreaterUlvsblod")
                return TryUpgrade(user, inv, item);

            if (!FenrirMangiatoia.IsMeat(prefabName))
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return false;
            }

            if (GetFeed() >= FenrirMangiatoia.TankCap)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return false;
            }

            // Only the meat the trough still has room for is taken; the rest stays in the inventory.
            int stack = Mathf.Clamp(Mathf.CeilToInt((FenrirMangiatoia.TankCap - GetFeed()) / FenrirMangiatoia.FeedValue(prefabName)), 1, Mathf.Max(1, item.m_stack));
            user.Message(MessageHud.MessageType.Center, $"$msg_added {item.m_shared.m_name} x{stack}");
            inv.RemoveItem(item, stack);
            // Only the prefab name and count travel; the owner computes the feed value, and
            // SetFeed clamps any overfill to the cap.
            m_nview.InvokeRPC("RoV_FenrirFeed", prefabName, stack);
            return true;
        }

        private ItemDrop.ItemData FindAnyInput(Inventory inventory)
        {
            // The first match in inventory order wins, so the upgrade item can be picked over meat
            // if it comes first.
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null) continue;
                string prefabName = item.m_dropPrefab.name;
                if (prefabName == "GreaterUlvsblod" || FenrirMangiatoia.IsMeat(prefabName))
                    return item;
            }
            return null;
        }

        // ---- the upgrade ------------------------------------------------

        private bool TryUpgrade(Humanoid user, Inventory inventory, ItemDrop.ItemData item)
        {
            // The checks run before anything is removed, so a refusal leaves the inventory
            // untouched; IsUpgraded reads this client's copy of the ZDO.
            if (IsUpgraded())
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_has_already_had_one"));
                return false;
            }
            if (BossProgressionManager.GetCurrentProgressionState() < FenrirMangiatoia.UpgradeProgressionState)
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_blood_will_not_take_something"));
                return false;
            }
            // CountItems and RemoveItem take the item's shared display name, which is why
            // YagluthDropName looks it up.
            if (inventory.CountItems(YagluthDropName(), -1, true) < 1)
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_wants_what_yagluth_left_behind"));
                return false;
            }

            // Both items are taken here, on the using client, before the owner receives the
            // upgrade RPC.
            inventory.RemoveItem(YagluthDropName(), 1, -1, true);
            inventory.RemoveItem(item, 1);
            m_nview.InvokeRPC("RoV_FenrirUpgrade");
            user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_trough_takes_line_runs_deeper"));
            return true;
        }

        private static string YagluthDropName()
        {
            var prefab = PrefabManager.Cache.GetPrefab<ItemDrop>("YagluthDrop");
            // Falls back to the prefab name when the cache lacks the prefab.
            return prefab != null ? prefab.m_itemData.m_shared.m_name : "YagluthDrop";
        }

        ///<summary>Adds the feed value of the given meat to the trough.</summary>
        private void RPC_Feed(long sender, string prefabName, int count)
        {
            if (!m_nview.IsOwner()) return;
            // Counts below one are raised to one, so each feed RPC adds at least one item's value.
            if (count < 1) count = 1;
            SetFeed(GetFeed() + FenrirMangiatoia.FeedValue(prefabName) * count);
        }

        ///<summary>The trough is upgraded so more Fenrir Thralls can be created.</summary>
        private void RPC_Upgrade(long sender)
        {
            if (!m_nview.IsOwner()) return;
            // Read by IsUpgraded, which every cap and the hover text go through.
            m_nview.GetZDO().Set(KeyUpgraded, true);
        }

        // ---- state ------------------------------------------------------

        // The thralls this trough raised are orphaned when it is destroyed, and its meat is gone.
        private void OnDestroyed()
        {
            // Only the owner orphans the bound thralls and clears the feed, so the work is done
            // once.
            if (m_nview == null || !m_nview.IsOwner()) return;

            var bound = RaisedThrall.BoundTo(transform.position);
            foreach (var t in bound) t.MarkOrphaned();

            // The message goes to the player on the owning client, with the number of orphaned
            // thralls.
            if (bound.Count > 0 && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_trough_broken_will_not_outlast", bound.Count));

            SetFeed(0f);
        }

        /// <summary>
        /// False whenever the view is missing or invalid, so the caps fall back to their normal
        /// values.
        /// </summary>
        public bool IsUpgraded() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(KeyUpgraded, false);

        private int WolfCap()  => IsUpgraded() ? FenrirMangiatoia.WolfSlotsUpgraded : FenrirMangiatoia.WolfSlots;
        private int UlvCap()   => IsUpgraded() ? FenrirMangiatoia.UlvSlotsUpgraded : FenrirMangiatoia.UlvSlots;
        private int FenrirCap() => IsUpgraded() ? FenrirMangiatoia.FenrirSlotsUpgraded : FenrirMangiatoia.FenrirSlots;

        // ---- the interaction blocks -------------------------------------

        private float GetFeed()
        {
            // An invalid view reads as an empty trough.
            if (m_nview == null || !m_nview.IsValid()) return 0f;
            return m_nview.GetZDO().GetFloat(KeyFeed, 0f);
        }

        private void SetFeed(float value)
        {
            if (m_nview != null && m_nview.IsValid())
                m_nview.GetZDO().Set(KeyFeed, Mathf.Clamp(value, 0f, FenrirMangiatoia.TankCap));
        }

        private string Hover()
        {
            Count(out int wolves, out int ulv, out int fenrir);
            var lines = ModText.Get("rov_hover_fenrir_meat_wolves_ulv", Mathf.Floor(GetFeed()), FenrirMangiatoia.TankCap, wolves, WolfCap(), ulv, UlvCap());
            lines += IsUpgraded() ? ModText.Get("rov_hover_fenrir_fenrir", fenrir, FenrirCap()) : ModText.Get("rov_hover_fenrir_blood_thin_here_raises_no");

            // m_waitingFor is set only by Tick, which runs on the owner, so other clients always
            // see the pack-whole line here.
            if (m_waitingFor != null)
            {
                // Maps the awaited kind back to its wait and cost; any kind other than wolf or ulv
                // takes the Fenring values.
                float wait = m_waitingFor == "FenrirPackWolf" ? FenrirMangiatoia.WolfSeconds : m_waitingFor == "FenrirPackUlv" ? FenrirMangiatoia.UlvSeconds : FenrirMangiatoia.FenrirSeconds;
                float cost = m_waitingFor == "FenrirPackWolf" ? FenrirMangiatoia.WolfCost : m_waitingFor == "FenrirPackUlv" ? FenrirMangiatoia.UlvCost : FenrirMangiatoia.FenrirCost;
                lines += GetFeed() < cost
                    ? ModText.Get("rov_hover_fenrir_not_enough_meat_next_one", cost)
                    : ModText.Get("rov_hover_fenrir_next_s", Mathf.Max(1, Mathf.CeilToInt(wait - m_timer)));
            }
            else lines += ModText.Get("rov_hover_fenrir_pack_whole");

            lines += ModText.Get("rov_hover_fenrir_fill_with_meat");
            return Localization.instance.Localize("$rov_piece_fenrir_packtrough_name" + $" ({lines})");
        }

        /// <summary>
        /// Neither field is synced; both live only on the client running Tick.
        /// </summary>
        private float m_timer;
        private string m_waitingFor;
    }
}

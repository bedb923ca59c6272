/*
 * Runs a shared shop station that members of one race use to turn inventory materials into drones,
 * guardian constructs, a one-time upgrade, or collected crystals. Using the station opens the
 * store window; the store asks OnOffer, PriceShort and Terms what to show, then calls
 * BuildFromStore, which claims ownership and runs Build. Upgrade state, stored crystals and the
 * accrual clock live on the networked ZDO, so every client reads the same values. Only the owning
 * client advances crystals in Update, and every write to the count or clock happens on that owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// An Alfar <see cref="Switch"/> backed by a <see cref="Trader"/> with no wares. Using it opens the vanilla store
    /// window, where drones, constructs, the upgrade and crystal collection are offered and paid for from the
    /// player's inventory.
    /// </summary>
    public class AlfarNexusBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Registry of every live station, added in Awake and removed in OnDestroy; Covering
        /// searches it by distance.
        /// </summary>
        public static readonly List<AlfarNexusBehaviour> All = new List<AlfarNexusBehaviour>();

        /// <summary>
        /// Declaration order matters: OnOffer lists products in this order, and the stored
        /// selection is clamped to this range.
        /// </summary>
        public enum Product
        {
            Drone,
            Neistvordr,
            Eldingvordr,
            Steinvordr,
            Upgrade,
            Collect
        }

        private struct Cost
        {
            public string Item;
            public int Amount;

            public Cost(string item, int amount)
            {
                Item = item;
                Amount = amount;
            }
        }

        /// <summary>
        /// ZDO key names; each station keeps its own values under them.
        /// </summary>
        private const string KeySelected = "RoV_alfarSel";

        private const string KeyUpgrade = "RoV_alfarUp";
        private const string KeyCrystals = "RoV_alfarCr";
        /// <summary>
        /// The accrual time is a double stored as a string with the "R" format and invariant
        /// culture, so it reads back exactly on any client locale.
        /// </summary>
        private const string KeyCrystalAt = "RoV_alfarCrAt";
        /// <summary>
        /// Six with the current enum, so a stored selection is clamped to 0..5.
        /// </summary>
        private static readonly int ProductCount = Enum.GetValues(typeof(Product)).Length;

        /// <summary>
        /// Set from outside this class; when it is null, Awake attaches no use or hover handlers.
        /// </summary>
        public Switch m_switch;
        private ZNetView m_nview;

        /// <summary>
        /// m_nview is fetched first because every ZDO-backed property checks it.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            All.Add(this);
            RaisedThrall.RegisterStation(transform);

            if (m_switch != null)
            {
                m_switch.m_onUse = OnUse;
                m_switch.m_onHover = Hover;
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
            RaisedThrall.UnregisterStation(transform);
        }

        /// <summary>
        /// Returns the nearest station within the configured radius, or null. Example: stations at
        /// 10 and 25 with radius 30 return the one at 10. Because the comparison is strict, a tie
        /// keeps the one found first.
        /// </summary>
        public static AlfarNexusBehaviour Covering(Vector3 point)
        {
            AlfarNexusBehaviour best = null;
            var near = float.MaxValue;

            foreach (var nexus in All)
            {
                // Unity's overloaded equality also treats destroyed stations that are still in the
                // list as null.
                if (nexus == null)
                {
                    continue;
                }

                var d = Vector3.Distance(nexus.transform.position, point);
                if (d <= AlfarNexusConfig.NexusRadius.Value && d < near)
                {
                    best = nexus;
                    near = d;
                }
            }

            return best;
        }

        /// <summary>The upgrade flag lives on the ZDO, so every client sees it.</summary>
        private bool Upgraded => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(KeyUpgrade) == 1;

        /// <summary>
        /// Returns 0 when the view is missing or invalid, so callers never touch a ZDO that isn't
        /// there.
        /// </summary>
        public int Crystals => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(KeyCrystals) : 0;

        private Product Selected
        {
            get
            {
                var v = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(KeySelected) : 0;
                // Any stored value is forced into range; for example, 9 becomes Collect (5) and -1
                // becomes Drone (0).
                return (Product)Mathf.Clamp(v, 0, ProductCount - 1);
            }
        }

        private bool Available(Product product)
        {
            // The three constructs need both the upgrade and a progression state of at least
            // Queen.
            var sovereign = Upgraded && BossProgressionManager.GetCurrentProgressionState() >= BossProgressionManager.ProgressionState.Queen;

            switch (product)
            {
                case Product.Drone:
                    return true;
                case Product.Neistvordr:
                case Product.Eldingvordr:
                case Product.Steinvordr:
                    return sovereign;
                // Upgrade and Collect are mutually exclusive: the upgrade is offered until bought,
                // and collecting only after.
                case Product.Upgrade:
                    return !Upgraded;
                case Product.Collect:
                    return Upgraded;
                default:
                    return false;
            }
        }

        /// <summary>Crystals accrue only on the owner and only while this Nexus is upgraded, measured against the
        /// server clock.</summary>
        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !Upgraded || ZNet.instance == null)
            {
                return;
            }

            var z = m_nview.GetZDO();
            var cap = AlfarNexusConfig.CrystalCap.Value;
            var held = z.GetInt(KeyCrystals);
            var now = ZNet.instance.GetTimeSeconds();

            // When the store is full, only the clock moves forward, so the earned count restarts
            // from now once crystals are spent.
            if (held >= cap)
            {
                // Keep the clock current so a full store doesn't owe a cliff of crystals the moment there's room.
                z.Set(KeyCrystalAt, now.ToString("R", CultureInfo.InvariantCulture));
                return;
            }

            // A missing or unparsable time seeds the clock with now, so nothing is earned on that
            // frame.
            if (!double.TryParse(z.GetString(KeyCrystalAt, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var at))
            {
                z.Set(KeyCrystalAt, now.ToString("R", CultureInfo.InvariantCulture));
                return;
            }

            var interval = CrystalInterval();
            // Whole crystals elapsed. Example: interval 1200, at 1000, now 3700 gives 2700 / 1200
            // = 2.25, so 2 crystals.
            var earned = Mathf.FloorToInt((float)((now - at) / interval));
            if (earned <= 0)
            {
                return;
            }

            // The cap clips the total; with cap 10, held 9 and 2 earned, the store ends at 10.
            held = Mathf.Min(cap, held + earned);
            z.Set(KeyCrystals, held);
            // The clock advances only by the time spent on whole crystals (1000 + 2400 = 3400 in
            // the example above), so the leftover 300 seconds count toward the next crystal.
            z.Set(KeyCrystalAt, (at + earned * interval).ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>One crystal per vanilla beehive production interval (1200 seconds if none is found), scaled by config.</summary>
        public static float CrystalInterval()
        {
            // Example: a beehive at 1200 seconds per unit and a factor of 2 gives one crystal per
            // 2400 seconds.
            var beehive = TrentaConfig.FindVanillaBeehive();
            var vanilla = beehive != null && beehive.m_secPerUnit > 0f ? beehive.m_secPerUnit : 1200f;
            return vanilla * AlfarNexusConfig.CrystalTimeFactor.Value;
        }

        /// <summary>
        /// Builds a new list on every call, reading config values at that moment, so config changes
        /// apply to the next purchase.
        /// </summary>
        private static List<Cost> CostOf(Product product)
        {
            switch (product)
            {
                case Product.Drone:
                    return new List<Cost> { new Cost("Bronze", AlfarNexusConfig.DroneBronze.Value) };
                case Product.Neistvordr:
                    return new List<Cost>
                    {
                        new Cost("Bronze", AlfarNexusConfig.NeistMetal.Value),
                        new Cost("Crystal", AlfarNexusConfig.NeistCrystal.Value),
                        new Cost("Eitr", AlfarNexusConfig.NeistEitr.Value)
                    };
                case Product.Eldingvordr:
                    return new List<Cost>
                    {
                        new Cost("Iron", AlfarNexusConfig.EldingMetal.Value),
                        new Cost("Crystal", AlfarNexusConfig.EldingCrystal.Value),
                        new Cost("Eitr", AlfarNexusConfig.EldingEitr.Value)
                    };
                case Product.Steinvordr:
                    return new List<Cost>
                    {
                        new Cost("BlackMetal", AlfarNexusConfig.SteinMetal.Value),
                        new Cost("Crystal", AlfarNexusConfig.SteinCrystal.Value),
                        new Cost("Eitr", AlfarNexusConfig.SteinEitr.Value)
                    };
                case Product.Upgrade:
                    return new List<Cost> { new Cost("Crystal", AlfarNexusConfig.UpgradeCrystals.Value) };
                default:
                    return new List<Cost>();
            }
        }

        /// <summary>
        /// Turns a prefab name into the item's shared name token, which is what the inventory count
        /// and removal use. Falls back to the raw prefab name when ObjectDB or the ItemDrop is
        /// missing.
        /// </summary>
        private static string SharedName(string prefabName)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return itemDrop != null ? itemDrop.m_itemData.m_shared.m_name : prefabName;
        }

        /// <summary>
        /// A cost of zero or less is never checked, so it can't block a purchase.
        /// </summary>
        private static bool CanPay(Player player, List<Cost> costs)
        {
            foreach (var cost in costs)
            {
                if (cost.Amount > 0 && player.GetInventory().CountItems(SharedName(cost.Item)) < cost.Amount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Skips the same non-positive amounts as CanPay, so the check and the removal always
        /// agree.
        /// </summary>
        private static void Pay(Player player, List<Cost> costs)
        {
            foreach (var cost in costs)
            {
                if (cost.Amount > 0)
                {
                    player.GetInventory().RemoveItem(SharedName(cost.Item), cost.Amount);
                }
            }
        }

        /// <summary>
        /// Produces a line like "5 Bronze, 2 Crystal" with localized item names, or "-" when every
        /// amount is zero.
        /// </summary>
        private static string CostText(List<Cost> costs)
        {
            var parts = new List<string>();
            foreach (var cost in costs)
            {
                if (cost.Amount > 0)
                {
                    parts.Add($"{cost.Amount} {Localization.instance.Localize(SharedName(cost.Item))}");
                }
            }

            return parts.Count > 0 ? string.Join(", ", parts) : "-";
        }

        /// <summary>
        /// Counts around this station's position. Upgrade and Collect have nothing alive and return
        /// 0.
        /// </summary>
        private int AliveOf(Product product)
        {
            var point = transform.position;
            switch (product)
            {
                case Product.Drone:
                    return AlfarDrones.CountAlive(point);
                case Product.Neistvordr:
                    return AlfarConstructs.CountAlive(point, "AlfarNeistvordr");
                case Product.Eldingvordr:
                    return AlfarConstructs.CountAlive(point, "AlfarEldingvordr");
                case Product.Steinvordr:
                    return AlfarConstructs.CountAlive(point, "AlfarSteinvordr");
                default:
                    return 0;
            }
        }

        /// <summary>
        /// int.MaxValue marks a product as uncapped. Build's cap check then never blocks it, and
        /// Terms uses the same value to leave out the count line.
        /// </summary>
        private static int CapOf(Product product)
        {
            switch (product)
            {
                case Product.Drone:
                    return AlfarNexusConfig.DroneCap.Value;
                case Product.Neistvordr:
                    return AlfarNexusConfig.NeistCap.Value;
                case Product.Eldingvordr:
                    return AlfarNexusConfig.EldingCap.Value;
                case Product.Steinvordr:
                    return AlfarNexusConfig.SteinCap.Value;
                default:
                    return int.MaxValue;
            }
        }

        /// <summary>
        /// Example: Neistvordr looks up the text key "rov_alfar_product_neistvordr".
        /// </summary>
        private static string NameOf(Product product)
        {
            return ModText.Get("rov_alfar_product_" + product.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// The whole text is localized once at the end so the $KEY_Use token in the second line is
        /// resolved too.
        /// </summary>
        private string Hover()
        {
            var text = new StringBuilder();
            text.AppendLine(Localization.instance.Localize("$rov_piece_alfar_nexus_name"));
            text.AppendLine($"[<color=yellow><b>$KEY_Use</b></color>] {ModText.Get("rov_alfar_nexus_open")}");
            text.AppendLine(Upgraded ? ModText.Get("rov_alfar_nexus_crystals", Crystals, AlfarNexusConfig.CrystalCap.Value) : ModText.Get("rov_alfar_nexus_no_upgrade"));
            return Localization.instance.Localize(text.ToString());
        }

        /// <summary>
        /// Only Alfar players may use the Nexus, and only with bare hands. Using it opens the store window, which
        /// requires the prefab to carry a <see cref="Trader"/>; purchases then go through <see cref="BuildFromStore"/>.
        /// </summary>
        private bool OnUse(Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            // Anything other than a player, or a station without a valid view, is rejected before
            // any message is shown.
            if (!(user is Player player) || m_nview == null || !m_nview.IsValid())
            {
                return false;
            }

            if (!AlfarVisuals.IsAlfarPlayer(player))
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_only_alfar"));
                // Non-members get the message either way; the return value depends only on whether
                // an item was used.
                return item != null;
            }

            if (item != null)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return true;
            }

            // The store window needs a Trader on the same object; without one, or without
            // StoreGui, the player gets a message instead.
            var trader = GetComponent<Trader>();
            if (trader == null || StoreGui.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_nexus_no_store"));
                return false;
            }

            StoreGui.instance.Show(trader);
            return true;
        }

        /// <summary>What this Nexus has on offer right now: drones always, the constructs once upgraded and past the
        /// Queen, the upgrade until it has been bought, and collecting once upgraded.</summary>
        public List<Product> OnOffer()
        {
            var offer = new List<Product>();
            // The filter runs on every call, so the list reflects the current upgrade and
            // progression state.
            foreach (Product product in Enum.GetValues(typeof(Product)))
            {
                if (Available(product))
                {
                    offer.Add(product);
                }
            }

            return offer;
        }

        /// <summary>Builds the chosen product for the local player, claiming ownership of the Nexus first.</summary>
        public void BuildFromStore(Product product)
        {
            var player = Player.m_localPlayer;
            // Availability is checked again here because the upgrade state or progression may have
            // changed since the store was opened.
            if (player == null || m_nview == null || !m_nview.IsValid() || !Available(product))
            {
                return;
            }

            // Ownership is claimed before Build writes the upgrade flag or crystal count, so those
            // writes come from the owner. The same client then runs crystal accrual in Update.
            m_nview.ClaimOwnership();
            Build(player, product);
        }

        /// <summary>The first non-zero cost of a product, or "-" when it has none.</summary>
        public static string PriceShort(Product product)
        {
            // Example: a construct with a metal cost of 0 and a crystal cost of 3 shows "3";
            // Collect has no costs and shows "-".
            var costs = CostOf(product);
            foreach (var cost in costs)
            {
                if (cost.Amount > 0)
                {
                    return cost.Amount.ToString();
                }
            }

            return "-";
        }

        /// <summary>The cost, the current count against the cap for capped products, and the stored crystals when
        /// collecting.</summary>
        public string Terms(Product product)
        {
            // Lines appear in this order: cost, count against cap for capped products, stored
            // crystals for Collect, then the fixed terms text.
            var text = new StringBuilder();
            text.AppendLine(CostText(CostOf(product)));

            var cap = CapOf(product);
            if (cap != int.MaxValue)
            {
                text.AppendLine(ModText.Get("rov_alfar_store_count", AliveOf(product), cap));
            }

            if (product == Product.Collect)
            {
                text.AppendLine(ModText.Get("rov_alfar_nexus_crystals", Crystals, AlfarNexusConfig.CrystalCap.Value));
            }

            text.Append(ModText.Get("rov_alfar_store_terms"));
            return text.ToString();
        }

        public static string ProductName(Product product) => NameOf(product);

        private void Build(Player player, Product product)
        {
            var costs = CostOf(product);

            // Collect skips the cap and payment checks because its cost list is empty and its cap
            // is uncapped.
            if (product == Product.Collect)
            {
                Collect(player);
                return;
            }

            // Checked before payment so a player at the cap is told so rather than charged.
            if (AliveOf(product) >= CapOf(product))
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_nexus_cap"));
                return;
            }

            if (!CanPay(player, costs))
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_nexus_cannot_pay", CostText(costs)));
                return;
            }

            bool made;
            switch (product)
            {
                case Product.Drone:
                    made = AlfarDrones.Spawn(transform.position);
                    break;
                case Product.Neistvordr:
                    made = AlfarConstructs.Spawn(transform.position, "AlfarNeistvordr");
                    break;
                case Product.Eldingvordr:
                    made = AlfarConstructs.Spawn(transform.position, "AlfarEldingvordr");
                    break;
                case Product.Steinvordr:
                    made = AlfarConstructs.Spawn(transform.position, "AlfarSteinvordr");
                    break;
                case Product.Upgrade:
                    made = true;
                    break;
                default:
                    made = false;
                    break;
            }

            // Payment happens only after a successful spawn, so a failed spawn costs the player
            // nothing.
            if (!made)
            {
                return;
            }

            Pay(player, costs);

            if (product == Product.Upgrade)
            {
                // Setting the clock together with the flag starts accrual from the moment of
                // purchase. The next Update then sees a valid time and earns nothing until one
                // interval has passed.
                var z = m_nview.GetZDO();
                z.Set(KeyUpgrade, 1);
                z.Set(KeyCrystalAt, ZNet.instance.GetTimeSeconds().ToString("R", CultureInfo.InvariantCulture));
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_nexus_upgraded"));
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_nexus_built", NameOf(product)));
            }
        }

        private void Collect(Player player)
        {
            var held = Crystals;
            if (held <= 0)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_nexus_no_crystals"));
                return;
            }

            // Without the Crystal prefab the method returns silently, and the stored count is left
            // untouched.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Crystal") : null;
            if (prefab == null)
            {
                return;
            }

            var moved = 0;
            // Crystals are moved one at a time until the inventory refuses one. Example: 7 held
            // with room for 4 moves 4 and leaves 3 stored.
            for (var i = 0; i < held; i++)
            {
                if (!player.GetInventory().CanAddItem(prefab, 1) || !player.GetInventory().AddItem(prefab, 1))
                {
                    break;
                }

                moved++;
            }

            // The count and clock change only when something moved. Either way the message reports
            // the number moved, which may be 0.
            if (moved > 0)
            {
                var z = m_nview.GetZDO();
                z.Set(KeyCrystals, held - moved);
                // Resetting the clock restarts accrual from now.
                z.Set(KeyCrystalAt, ZNet.instance.GetTimeSeconds().ToString("R", CultureInfo.InvariantCulture));
            }

            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_nexus_collected", moved));
        }

        /// <summary>
        /// Removes up to <paramref name="wanted"/> stored crystals and returns how many were taken. Owner only; the
        /// ZDO is re-read here.
        /// </summary>
        public int TakeCrystals(int wanted)
        {
            // Returns 0 unless this client owns the station, so a non-owner never writes the
            // count.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return 0;
            }

            var held = Crystals;
            // Example: 5 held and 8 wanted takes 5; a wanted value of zero or less returns 0 and
            // changes nothing.
            var taken = Mathf.Min(held, wanted);
            if (taken <= 0)
            {
                return 0;
            }

            var z = m_nview.GetZDO();
            z.Set(KeyCrystals, held - taken);
            z.Set(KeyCrystalAt, ZNet.instance.GetTimeSeconds().ToString("R", CultureInfo.InvariantCulture));
            return taken;
        }
    }
}

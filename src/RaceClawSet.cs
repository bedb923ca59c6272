/*
 * Grants a race a timed claw item: a key press sets an expiry time, and a maintenance pass issues,
 * repairs and equips an inventory item cloned from a model prefab, then removes it once the time
 * runs out. A static roster of subclass instances is filled on first use and searched by the race
 * read from the player's ZDO or custom data. Each instance holds its own expiry timer, its copies
 * of the clone's materials for tinting, and flags that keep warnings and reports to one each. The
 * active flag is mirrored into the player's ZDO so that unarmed hits by other players can be
 * boosted as well. A boosted hit's slash, pierce and blunt damage is replaced by a single slash
 * value.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public abstract class RaceClawSet
    {
        /// <summary>
        /// Roster searched by For and SetOwning; both return the first match, so registration order
        /// decides which set wins when two sets match.
        /// </summary>
        private static readonly List<RaceClawSet> sets = new List<RaceClawSet>();

        /// <summary>
        /// Copies made by TakeOwnershipOfMaterials; RefreshTint writes only to these, so the tint
        /// never reaches the source prefab's materials.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();

        /// <summary>
        /// Set before any set is registered, so EnsureRoster runs its body once per process even if
        /// the roster stays empty.
        /// </summary>
        private static bool rosterBuilt;

        /// <summary>
        /// True once the item is in ObjectDB or has been cloned and added; until then
        /// EnsureRegistered retries on every maintenance pass.
        /// </summary>
        private bool registered;

        /// <summary>
        /// Time.time at which the claws expire; the initial -1 keeps IsActive false before the
        /// first activation.
        /// </summary>
        private float activeUntil = -1f;

        /// <summary>
        /// Keeps the unresolved-model warning to one per instance, since ResolveModel is retried on
        /// every pass.
        /// </summary>
        private bool warnedModel;

        /// <summary>
        /// Makes the shader property report in RefreshTint run once per instance.
        /// </summary>
        private bool loggedMaterials;

        /// <summary>
        /// Keys already passed to WarnOnce; never cleared.
        /// </summary>
        private readonly HashSet<string> warned = new HashSet<string>();

        /// <summary>
        /// Synced bool that other clients read in ApplyToUnarmedHit to tell whether this player's
        /// claws are grown.
        /// </summary>
        private const string ClawsActiveZdoKey = "RacesOfValheim_ClawsActive";

        /// <summary>
        /// Static re-entry guard shared by all sets: a Maintain call reached from inside
        /// MaintainInner, for example through the UnequipItem postfix, returns at once instead of
        /// recursing.
        /// </summary>
        private static bool maintaining;

        public abstract string RaceId { get; }

        public abstract string ItemName { get; }

        public abstract string DisplayName { get; }

        public abstract string Description { get; }

        public abstract string[] ModelPrefabs { get; }

        public abstract bool IsTransformed(Player player);

        /// <summary>
        /// Null by default, in which case GetState uses the local progression state even for other
        /// players.
        /// </summary>
        public virtual string StateZdoKey
        {
            get { return null; }
        }

        /// <summary>
        /// Null makes RefreshTint leave the cloned materials untouched.
        /// </summary>
        public virtual Color? Tint
        {
            get { return null; }
        }

        // The claw sets register themselves the first time any of them is asked for.
        private static void EnsureRoster()
        {
            if (rosterBuilt)
            {
                return;
            }
            rosterBuilt = true;

            // Register ignores null and duplicates, so a null Instance only logs a warning and
            // leaves a shorter roster.
            Register(AswidClaws.Instance);
            Register(FenrirClaws.Instance);
            List<string> names = new List<string>();
            foreach (RaceClawSet existing in sets)
            {
                names.Add(existing.RaceId);
            }
            Jotunn.Logger.LogInfo("[RaceClaws] Roster: " + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "EMPTY") + ".");
        }

        /// <summary>
        /// Sets registered before EnsureRoster first runs come before the built-in ones in the
        /// search order.
        /// </summary>
        public static void Register(RaceClawSet set)
        {
            if (set == null)
            {
                Jotunn.Logger.LogWarning("[RaceClaws] Refused to register a null claw set - that race will have no claws.");
                return;
            }

            if (sets.Contains(set))
            {
                return;
            }

            sets.Add(set);
        }

        /// <summary>
        /// Returns the set whose RaceId equals the player's resolved race, or null when none does,
        /// which includes the Human fallback unless a set uses that id.
        /// </summary>
        public static RaceClawSet For(Player player)
        {
            if (player == null)
            {
                return null;
            }

            EnsureRoster();

            string currentRace = GetRace(player);
            foreach (RaceClawSet claws in sets)
            {
                if (claws.RaceId == currentRace)
                {
                    return claws;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds which set a claw item belongs to, whatever the local player's race, by asking each
        /// set's IsClaws in roster order.
        /// </summary>
        public static RaceClawSet SetOwning(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return null;
            }

            EnsureRoster();

            foreach (RaceClawSet claws in sets)
            {
                if (claws.IsClaws(item))
                {
                    return claws;
                }
            }
            return null;
        }

        /// <summary>
        /// The ZDO value is used only when it is non-empty and not Human; otherwise the customData
        /// entry is used, falling back to Human. For example, a ZDO value 'Human' with a customData
        /// entry 'A' resolves to 'A'.
        /// </summary>
        private static string GetRace(Player player)
        {
            ZNetView zNetView = player.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                string zdoRace = zNetView.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(zdoRace) && zdoRace != "Human")
                {
                    return zdoRace;
                }
            }

            string race;
            // A present but empty customData value is returned as it is, not replaced by Human.
            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out race))
            {
                return race;
            }

            return "Human";
        }

        // Diagnostic only - what each copy of the race is currently saying.
        internal static string DescribeRaceSources(Player player)
        {
            if (player == null)
            {
                return "player is null";
            }

            ZNetView zNetView = player.GetComponent<ZNetView>();
            string zdo = zNetView == null ? "no ZNetView" : (!zNetView.IsValid() ? "ZDO not valid" : "'" + zNetView.GetZDO().GetString("RacesOfValheim_Race", "") + "'");

            string custom;
            string customText = player.m_customData == null
                ? "no customData"
                : (player.m_customData.TryGetValue("Race", out custom) ? "'" + custom + "'" : "absent");

            // The resolved value is the one For compares against each RaceId.
            return "ZDO=" + zdo + ", customData=" + customText + ", resolved='" + GetRace(player) + "'";
        }

        /// <summary>
        /// Can be called repeatedly. If ObjectDB already holds an item named ItemName, that counts
        /// as registered without cloning. In that case the shared data edits, the material copies,
        /// the buff and the tint below are all skipped.
        /// </summary>
        public void EnsureRegistered()
        {
            if (registered)
            {
                return;
            }

            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(ItemName) != null)
            {
                registered = true;
                return;
            }

            GameObject model = ResolveModel();
            if (model == null)
            {
                return;
            }

            // The clone is named ItemName, so ObjectDB lookups and the drop-prefab check in
            // IsClaws find it by that name.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(ItemName, model);
            if (clone == null)
            {
                Jotunn.Logger.LogWarning("[" + RaceId + "] Could not clone '" + model.name + "'; the claws stay unregistered.");
                return;
            }

            ItemDrop clawDrop = clone.GetComponent<ItemDrop>();
            if (clawDrop != null && clawDrop.m_itemData != null && clawDrop.m_itemData.m_shared != null)
            {
                ItemDrop.ItemData.SharedData shared = clawDrop.m_itemData.m_shared;
                shared.m_name = DisplayName;
                shared.m_description = Description;

                shared.m_questItem = true;
                shared.m_teleportable = true;

                // The claws are a body part of the wearer rather than gear.
                shared.m_weight = 0f;

                // Single quality and no durability; MaintainInner still tops the durability value
                // up to its maximum on each pass.
                shared.m_maxQuality = 1;
                shared.m_useDurability = false;
                shared.m_canBeReparied = false;
            }

            TakeOwnershipOfMaterials(clone);

            ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(clone, false));

            // Set before the buff and tint steps, so a failure in those steps does not lead to a
            // second clone on a later retry.
            registered = true;
            Jotunn.Logger.LogInfo("[" + RaceId + "] Registered '" + ItemName + "' from '" + model.name + "'.");

            RegisterActiveStatusEffect(clawDrop);

            RefreshTint();
        }

        /// <summary>
        /// Builds a plain StatusEffect named ActiveSeName, which ApplyActiveIcon later adds by the
        /// stable hash of that name. It shows the item's first icon, or no icon if the item has
        /// none.
        /// </summary>
        private void RegisterActiveStatusEffect(ItemDrop drop)
        {
            Sprite icon = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0
                ? drop.m_itemData.m_shared.m_icons[0]
                : null;
            if (icon == null)
            {
                Jotunn.Logger.LogWarning("[" + RaceId + "] '" + ItemName + "' carries no icon, so the claws' buff will show without one.");
            }

            StatusEffect activeEffect = ScriptableObject.CreateInstance<StatusEffect>();
            activeEffect.name = ActiveSeName;
            activeEffect.m_name = DisplayName;
            activeEffect.m_tooltip = "$rov_se_claws_tooltip";
            activeEffect.m_icon = icon;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(activeEffect, false));
            Jotunn.Logger.LogInfo("[" + RaceId + "] Registered the claws' buff '" + ActiveSeName + "'.");

        }

        /// <summary>
        /// Tries each candidate in order, first in Jotunn's prefab cache and then among ObjectDB's
        /// items, and returns the first hit. A null result makes EnsureRegistered try again on a
        /// later pass.
        /// </summary>
        private GameObject ResolveModel()
        {
            foreach (string candidate in ModelPrefabs)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(candidate);
                if (prefab == null && ObjectDB.instance != null)
                {
                    prefab = ObjectDB.instance.GetItemPrefab(candidate);
                }

                if (prefab != null)
                {
                    Jotunn.Logger.LogInfo("[" + RaceId + "] Claw model resolved to '" + candidate + "'.");
                    return prefab;
                }
            }

            if (!warnedModel)
            {
                warnedModel = true;
                Jotunn.Logger.LogWarning("[" + RaceId + "] None of " + string.Join(", ", ModelPrefabs) + " resolved yet; retrying as the game loads.");
            }
            return null;
        }

        // Gives the clone its own copies of the materials so that tinting it does
        // not change the source prefab.
        private void TakeOwnershipOfMaterials(GameObject clone)
        {
            // Cleared so that only the current clone's copies are tinted.
            ownedMaterials.Clear();

            // Passing true includes renderers on inactive children.
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                // The array is edited and assigned back, because the sharedMaterials getter hands
                // out a copy of the array.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null)
                {
                    continue;
                }

                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }

                    Material instance = new Material(materials[i]);
                    // For example, a material 'Mat' on an item named 'X' becomes 'Mat_X'.
                    instance.name = materials[i].name + "_" + ItemName;
                    materials[i] = instance;
                    ownedMaterials.Add(instance);
                }

                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Runs after registration and on every maintenance pass. It writes one colour into each
        /// colour slot the shader exposes, so the same Tint works whichever of these property names
        /// the shader uses.
        /// </summary>
        public void RefreshTint()
        {
            Color? tint = Tint;
            if (tint == null || ownedMaterials.Count == 0)
            {
                return;
            }

            Color color = tint.Value;
            foreach (Material material in ownedMaterials)
            {
                if (material == null)
                {
                    continue;
                }

                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", color);
                }
                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", color);
                }
                if (material.HasProperty("_MainColor"))
                {
                    material.SetColor("_MainColor", color);
                }

                // Clear whatever emission colour the model brought with it.
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", Color.black);
                }
            }

            // Everything below is a one-time diagnostic report.
            if (loggedMaterials)
            {
                return;
            }
            loggedMaterials = true;

            foreach (Material material in ownedMaterials)
            {
                if (material == null)
                {
                    continue;
                }

                // Which of the colour slots the shader actually has - this is what
                // decides whether the tint can show at all.
                List<string> propertiesFound = new List<string>();
                foreach (string property in new string[] { "_Color", "_BaseColor", "_MainColor", "_EmissionColor" })
                {
                    if (material.HasProperty(property))
                    {
                        propertiesFound.Add(property);
                    }
                }
                Jotunn.Logger.LogInfo("[" + RaceId + "] Claw material '" + material.name + "' shader '" + (material.shader != null ? material.shader.name : "none") + "' colour properties: " + (propertiesFound.Count > 0 ? string.Join(", ", propertiesFound.ToArray()) : "none"));
            }
        }

        /// <summary>
        /// Local timer only; other clients learn it from the ZDO flag that MaintainInner writes.
        /// </summary>
        public bool IsActive
        {
            get { return Time.time < activeUntil; }
        }

        /// <summary>
        /// Clamped to zero once the claws have expired.
        /// </summary>
        public float SecondsRemaining
        {
            get { return Mathf.Max(0f, activeUntil - Time.time); }
        }

        /// <summary>
        /// Only the local player whose race maps to this set, alive and not transformed, can start
        /// the timer. For example, with Duration 120 at Time.time 50, activeUntil becomes 170, the
        /// buff restarts at 120 seconds, and Maintain issues and equips the claws at once.
        /// </summary>
        public void Activate(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (For(player) != this)
            {
                Jotunn.Logger.LogInfo("[" + RaceId + "] Grow-claws key ignored: this player's race is not " + RaceId + " (" + DescribeRaceSources(player) + ").");
                return;
            }

            if (player.IsDead())
            {
                Jotunn.Logger.LogInfo("[" + RaceId + "] Grow-claws key ignored: player is dead.");
                return;
            }

            if (IsTransformed(player))
            {
                Jotunn.Logger.LogInfo("[" + RaceId + "] Grow-claws key ignored: player is currently transformed.");
                return;
            }

            // Overwrites rather than extends, so a second press mid-window restarts the full
            // duration.
            activeUntil = Time.time + RaceClawsConfig.DurationSeconds.Value;
            ApplyActiveIcon(RaceClawsConfig.DurationSeconds.Value);
            Jotunn.Logger.LogInfo(string.Format("[{0}] Grow-claws key pressed: growing the {1} for {2}s.", RaceId, DisplayName, RaceClawsConfig.DurationSeconds.Value));

            // Apply right away rather than waiting for the next maintenance tick.
            Maintain(player);

            PlayGrowAnimation(player);
        }

        /// <summary>
        /// Fires the synced animation trigger 'equip_hip' when the player has a ZSyncAnimation;
        /// otherwise it does nothing.
        /// </summary>
        private static void PlayGrowAnimation(Player player)
        {
            ZSyncAnimation zsa = player.GetComponent<ZSyncAnimation>();
            if (zsa != null)
            {
                zsa.SetTrigger("equip_hip");
            }
        }

        /// <summary>
        /// Registration, ApplyActiveIcon and ClearActiveIcon must all use this name, since the last
        /// two look it up by stable hash. For example, ItemName 'X' gives 'SE_XActive'.
        /// </summary>
        private string ActiveSeName
        {
            get { return "SE_" + ItemName + "Active"; }
        }

        /// <summary>
        /// Sets the buff's m_ttl to the same seconds as activeUntil, so the icon's countdown
        /// matches the claw timer.
        /// </summary>
        private void ApplyActiveIcon(float seconds)
        {
            if (Player.m_localPlayer == null || seconds <= 0f)
            {
                return;
            }

            int hash = ActiveSeName.GetStableHashCode();
            SEMan seMan = Player.m_localPlayer.GetSEMan();
            // Remove first so a re-grow restarts the remaining time at the full
            // configured value.
            seMan.RemoveStatusEffect(hash, true);
            seMan.AddStatusEffect(hash, true);

            StatusEffect effect = seMan.GetStatusEffect(hash);
            if (effect != null)
            {
                effect.m_ttl = seconds;
            }
        }

        /// <summary>
        /// Called when the claws retract so the buff does not outlive the item.
        /// </summary>
        private void ClearActiveIcon(Player player)
        {
            if (player == null)
            {
                return;
            }

            player.GetSEMan().RemoveStatusEffect(ActiveSeName.GetStableHashCode(), true);
        }

        // Called periodically for the local player from the Player.Update postfix.
        public void Maintain(Player player)
        {
            // The same gates as Activate follow. A wrong race, a dead player or a transformed
            // player leaves the item and the ZDO flag as they are.
            if (maintaining)
            {
                return;
            }

            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (For(player) != this)
            {
                return;
            }

            if (player.IsDead())
            {
                return;
            }

            if (IsTransformed(player))
            {
                return;
            }

            // Reset in finally, so an exception in MaintainInner does not block every later call.
            maintaining = true;
            try
            {
                MaintainInner(player);
            }
            finally
            {
                maintaining = false;
            }
        }

        /// <summary>
        /// Writes the ZDO active flag, then either removes an expired item, unequipping it first,
        /// or issues, repairs and equips the claws.
        /// </summary>
        private void MaintainInner(Player player)
        {
            // Retried here because registration stops early whenever no model resolves.
            EnsureRegistered();

            RefreshTint();

            ZNetView zNetView = player.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                // Written on every pass, so other clients see the flag turn false by the next pass
                // after expiry.
                zNetView.GetZDO().Set(ClawsActiveZdoKey, IsActive);
            }

            // When no claw item is held, nothing is removed and the buff is left as it is.
            if (!IsActive)
            {
                ItemDrop.ItemData existing = Find(player.GetInventory());
                if (existing != null)
                {
                    if (player.IsItemEquiped(existing))
                    {
                        player.UnequipItem(existing, false);
                    }
                    player.GetInventory().RemoveItem(existing);
                    ClearActiveIcon(player);
                    Jotunn.Logger.LogInfo("[" + RaceId + "] The " + DisplayName + " retracted.");
                }
                return;
            }

            if (player.GetInventory() == null)
            {
                return;
            }

            ItemDrop.ItemData claws = Find(player.GetInventory());
            if (claws == null)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ItemName) : null;
                if (prefab == null)
                {
                    WarnOnce("missing-from-objectdb", "'" + ItemName + "' is registered but not in ObjectDB, so it cannot be issued. It has to be registered from CreateModAssets (PrefabManager.OnVanillaPrefabsAvailable), not later.");
                    return;
                }

                // A failed add leaves the timer running; the next pass tries again, and the
                // warning is logged once.
                if (!player.GetInventory().AddItem(prefab, 1))
                {
                    WarnOnce("inventory-full", "No room in the inventory for the " + DisplayName + "; retrying.");
                    return;
                }

                claws = Find(player.GetInventory());
                if (claws == null)
                {
                    return;
                }

                // Move the claws to the last inventory slot if it is free.
                var start = new Vector2i(player.GetInventory().GetWidth() - 1, player.GetInventory().GetHeight() - 1);
                // The x check guards a zero-width inventory; if the corner is taken, the item
                // keeps the slot AddItem gave it. For example, an 8x4 grid gives the corner (7,3).
                if (start.x >= 0 && ItemAt(player.GetInventory(), start.x, start.y) == null)
                {
                    claws.m_gridPos = start;
                }

                Jotunn.Logger.LogInfo("[" + RaceId + "] Issued the " + DisplayName + ".");
            }

            // Keeps the item at full durability on every pass.
            if (claws.m_durability < claws.GetMaxDurability())
            {
                claws.m_durability = claws.GetMaxDurability();
            }

            ItemDrop.ItemData rightHand = Traverse.Create(player).Field<ItemDrop.ItemData>("m_rightItem").Value;
            ItemDrop.ItemData leftHand = Traverse.Create(player).Field<ItemDrop.ItemData>("m_leftItem").Value;
            bool shieldInLeftHand = leftHand != null && leftHand.m_shared != null && leftHand.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

            // The claws are equipped only when the right hand is empty, the left hand is empty or
            // holds a shield, and no attack is running, so a held weapon is never displaced.
            if (rightHand == null && (leftHand == null || shieldInLeftHand) && !player.InAttack())
            {
                player.EquipItem(claws, false);
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a key already seen, so each key warns once per instance.
        /// </summary>
        private void WarnOnce(string key, string message)
        {
            if (!warned.Add(key))
            {
                return;
            }

            Jotunn.Logger.LogWarning("[" + RaceId + "] " + message);
        }

        /// <summary>
        /// Linear scan for the item whose grid position matches; null for a free slot.
        /// </summary>
        private static ItemDrop.ItemData ItemAt(Inventory inventory, int x, int y)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_gridPos.x == x && item.m_gridPos.y == y)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first item IsClaws accepts, or null for a null inventory.
        /// </summary>
        public ItemDrop.ItemData Find(Inventory inventory)
        {
            if (inventory == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsClaws(item))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the drop prefab name first and then the shared display name, so a claw item
        /// without a drop prefab is still recognised.
        /// </summary>
        public bool IsClaws(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            if (item.m_dropPrefab != null && item.m_dropPrefab.name == ItemName)
            {
                return true;
            }

            return item.m_shared.m_name == DisplayName;
        }

        // Other players' progression state is read from their ZDO when the set
        // names a key for it; otherwise the local progression state is used.
        private int GetState(Player player)
        {
            if (player != null && player != Player.m_localPlayer && !string.IsNullOrEmpty(StateZdoKey))
            {
                ZNetView zNetView = player.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsValid())
                {
                    int state = zNetView.GetZDO().GetInt(StateZdoKey, 0);
                    if (state > 0)
                    {
                        // Stored values are clamped to 1..8, so 12 becomes 8; zero or negative
                        // values fall through to the local state.
                        return Mathf.Clamp(state, 1, 8);
                    }
                }
            }

            return BossProgressionManager.GetCurrentProgressionState();
        }

        /// <summary>
        /// Handles any attacker whose race maps to this set: the local player uses its own timer,
        /// and others use the synced ZDO flag. When active, slash becomes the sum of the reference
        /// slash, pierce and blunt times the progression percent, while pierce and blunt become
        /// zero. For example, reference 10/0/20 at percent 0.5 gives 15 slash. Other damage types
        /// on the hit are untouched.
        /// </summary>
        public void ApplyToUnarmedHit(HitData hit, Player attacker)
        {
            if (hit == null || attacker == null)
            {
                return;
            }

            if (IsTransformed(attacker))
            {
                return;
            }

            bool active;
            if (attacker == Player.m_localPlayer)
            {
                active = IsActive;
            }
            else
            {
                ZNetView zNetView = attacker.GetComponent<ZNetView>();
                active = zNetView != null && zNetView.IsValid() && zNetView.GetZDO().GetBool(ClawsActiveZdoKey, false);
            }

            if (!active)
            {
                return;
            }

            HitData.DamageTypes reference = SvermClaws.GetReferenceDamage();
            float percent = SvermClaws.GetDamagePercent(GetState(attacker));
            if (percent <= 0f)
            {
                return;
            }

            float damage = (reference.m_slash + reference.m_pierce + reference.m_blunt) * percent;
            if (damage <= 0f)
            {
                return;
            }

            hit.m_damage.m_slash = damage;
            hit.m_damage.m_pierce = 0f;
            hit.m_damage.m_blunt = 0f;
        }
    }
}

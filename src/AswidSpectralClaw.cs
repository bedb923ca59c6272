/*
 * Clones an existing fist-weapon prefab into a separate translucent claw item, registers the clone
 * with Jotunn and the game's item and prefab lookups, and keeps one copy in the local player's
 * inventory. EnsureInInventory drives this: its first call runs TryRegister once, and after that
 * it reuses a claw already in the inventory or grants a fresh copy of the template. RemoveClaw and
 * PurgeAll take claws back out and clear the shared activeClaw. A Harmony prefix on
 * Character.Damage spots the claw by its prefab name and turns its hits into progression-scaled
 * slash damage.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Builds the spectral claw in code:
    ///
    ///   - Source: the fist-weapon prefab already registered in ObjectDB.m_items, matched by its
    ///     shared item name.
    ///   - Clone: a dynamically-created ItemDrop (CustomItem(prefab, true) + ItemManager.AddItem)
    ///     with an independent "AswidSpectralClaw" identity, a transparent green material variant, and
    ///     rov_* display text. The original item is never changed.
    ///
    /// Registration is gated on the ObjectDB source existing, so the mod never NREs if the vanilla
    /// data isn't loaded.
    /// </summary>
    public static class AswidSpectralClaw
    {
        /// <summary>
        /// Used as the clone's GameObject name, so it is the prefab name every check here matches
        /// on: inventory searches, dropPrefab name tests and the stable hash key.
        /// </summary>
        public const string CloneName = "AswidSpectralClaw";

        // Base slash damage at the first progression stage, plus the amount added per further stage.
        public const float BaseSlashDamage = 5f;
        /// <summary>
        /// With the damage patch below, state 1 gives 5 slash, state 2 gives 15 and state 4 gives 5
        /// + 10 × 3 = 35.
        /// </summary>
        public const float SlashDamagePerBoss = 10f;

        private const string SourceItemSharedName = "$item_fistweapon_fenris";

        // Quality of the granted claw. Fixed (no scaling).
        private const int Quality = 1;

        private static bool registered;
        /// <summary>
        /// Set before the first TryRegister call and never reset, so a failed registration is not
        /// retried and later EnsureInInventory calls return without granting anything.
        /// </summary>
        private static bool resolveAttempted;
        /// <summary>
        /// Template whose item data is cloned for every grant; assigned in TryRegister before the
        /// item is handed to Jotunn.
        /// </summary>
        private static ItemDrop clonedItemDrop;
        // The single instance WE granted (or recognized as ours).
        private static ItemDrop.ItemData activeClaw;

        /// <summary>
        /// Registers the clone lazily on first use, then makes sure the inventory holds a claw: an
        /// existing one is adopted as activeClaw, otherwise a new instance is built from the
        /// template and added.
        /// </summary>
        public static void EnsureInInventory(Player player)
        {
            if (player == null)
                return;

            if (!registered)
            {
                if (resolveAttempted)
                    return;
                resolveAttempted = true;

                if (!TryRegister())
                {
                    Jotunn.Logger.LogWarning("[Aswid] Could not create the spectral claw item.");
                    return;
                }

                registered = true;
            }

            Inventory inv = player.GetInventory();
            if (inv == null)
                return;

            SanitizeInventory(inv);

            // Matches on the prefab name CloneName at quality 1, the same test RemoveClaw falls
            // back to.
            ItemDrop.ItemData existing = inv.GetItem(CloneName, Quality, true);
            if (existing != null)
            {
                activeClaw = existing;
                return;
            }

            // We don't have the clone yet (first time, fresh character, or item removed):
            // create and grant a fresh instance ourselves.
            activeClaw = clonedItemDrop.m_itemData.Clone();
            // The template's stack and quality are overridden so each grant is a single quality-1
            // item, which the GetItem lookup above will find next time.
            activeClaw.m_stack = 1;
            activeClaw.m_quality = Quality;
            activeClaw.m_durability = 1e6f;

            inv.AddItem(activeClaw);
            PlaceInQuickSlotIfFree(inv, activeClaw);

        }

        // Take quickbar (hotbar) slot 1 — grid position (0,0) — for our claw, but ONLY if that slot
        // is empty. AddItem gives it some grid cell; this just moves it there when free; if slot 1 is taken, it stays wherever it landed rather than colliding.
        private static void PlaceInQuickSlotIfFree(Inventory inv, ItemDrop.ItemData claw)
        {
            // The check runs after AddItem, so if the claw itself already landed at (0,0) the cell
            // counts as occupied and nothing changes.
            if (inv.GetItemAt(0, 0) == null)
                claw.m_gridPos = new Vector2i(0, 0);
        }

        /// <summary>
        /// Reads the inventory's private m_inventory list through Harmony's Traverse and prunes it
        /// in place; a missing list leaves the inventory untouched.
        /// </summary>
        private static void SanitizeInventory(Inventory inv)
        {
            Traverse t = Traverse.Create(inv);
            List<ItemDrop.ItemData> items = t.Field<List<ItemDrop.ItemData>>("m_inventory").Value;
            if (items == null)
                return;

            // Only remove dangling entries (null items or items without a drop prefab).
            items.RemoveAll(item => item == null || item.m_dropPrefab == null);
        }

        /// <summary>
        /// Takes back one claw: activeClaw if the inventory still contains it, else the first
        /// prefab-name match. It is unequipped first, then removed, and activeClaw is cleared.
        /// Nothing happens when there is no match.
        /// </summary>
        public static void RemoveClaw(Player player)
        {
            if (player == null)
                return;

            Inventory inv = player.GetInventory();
            if (inv == null)
                return;

            // Prefer the instance we track; otherwise find our item by the clone's prefab name.
            ItemDrop.ItemData claw = activeClaw != null && inv.ContainsItem(activeClaw)
                ? activeClaw
                : inv.GetItem(CloneName, Quality, true);

            if (claw == null)
                return;

            if (player.IsItemEquiped(claw))
                player.UnequipItem(claw, false);

            inv.RemoveItem(claw);
            activeClaw = null;
        }

        // Defensive: strip EVERY clone out of the player's inventory, not only the instance
        // RemoveClaw thinks it owns — any item carrying the clone's dropPrefab name is dropped.
        public static void PurgeAll(Player player)
        {
            if (player == null)
                return;

            Inventory inv = player.GetInventory();
            if (inv == null)
                return;

            Traverse t = Traverse.Create(inv);
            List<ItemDrop.ItemData> items = t.Field<List<ItemDrop.ItemData>>("m_inventory").Value;
            if (items == null)
                return;

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == CloneName && player.IsItemEquiped(item))
                    player.UnequipItem(item, false);
            }

            // Null or prefab-less entries are kept here; only entries whose prefab is named
            // CloneName are removed, whatever path added them.
            int removed = items.RemoveAll(item =>
                item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == CloneName);
            if (removed > 0)
            {
                t.Method("Changed").GetValue();
                Jotunn.Logger.LogInfo($"[Aswid] Purged {removed} spectral claw cop{(removed == 1 ? "y" : "ies")} from inventory.");
            }
            // Cleared even when nothing was removed, so the next RemoveClaw falls back to the name
            // search.
            activeClaw = null;
        }

        /// <summary>
        /// Returns false when the source prefab, its ItemDrop or the CustomItem's ItemDrop is
        /// missing; on success the clone is known to Jotunn and, where they exist, to ObjectDB and
        /// ZNetScene.
        /// </summary>
        private static bool TryRegister()
        {
            GameObject source = FindItemPrefabBySharedName(SourceItemSharedName);
            if (source == null)
                return false;

            // Object.Instantiate makes a separate GameObject, so the edits below touch the clone
            // and not the source prefab; DontDestroyOnLoad keeps it alive across scene loads.
            GameObject cloneRoot = Object.Instantiate(source);
            cloneRoot.name = CloneName;
            Object.DontDestroyOnLoad(cloneRoot);

            ApplySpectralVisual(cloneRoot);

            ItemDrop drop = cloneRoot.GetComponent<ItemDrop>();
            if (drop == null)
                return false;

            // Display text only (name/description).

            drop.m_itemData.m_shared.m_name = "$rov_item_aswid_spectralclaw_name";
            drop.m_itemData.m_shared.m_description = "$rov_item_aswid_spectralclaw_desc";
            drop.m_itemData.m_shared.m_weight = 0f;

            // No durability: vanilla never drains or breaks it.

            drop.m_itemData.m_shared.m_useDurability = false;

            // Quest item: filtered out of vanilla crafting / merchant sell UIs.

            drop.m_itemData.m_shared.m_questItem = true;

            // Worthless: the claw has no coin value anywhere.

            drop.m_itemData.m_shared.m_value = 0;

            CustomItem customItem = new CustomItem(cloneRoot, true);
            if (customItem?.ItemDrop == null)
                return false;

            // Stored before AddItem so EnsureInInventory can clone its item data once registration
            // returns true.
            clonedItemDrop = drop;
            ItemManager.Instance.AddItem(customItem);

            int hash = StringExtensionMethods.GetStableHashCode(cloneRoot.name);
            if (ObjectDB.instance != null)
            {
                // Each insertion first checks for an existing entry, so repeated registration adds
                // no duplicates and never overwrites a prefab already stored under the same hash.
                if (!ObjectDB.instance.m_items.Contains(cloneRoot))
                    ObjectDB.instance.m_items.Add(cloneRoot);

                Dictionary<int, GameObject> itemByHash = Traverse.Create(ObjectDB.instance)
                    .Field<Dictionary<int, GameObject>>("m_itemByHash").Value;
                if (itemByHash != null && !itemByHash.ContainsKey(hash))
                    itemByHash[hash] = cloneRoot;
            }

            if (ZNetScene.instance != null)
            {
                List<GameObject> prefabs = Traverse.Create(ZNetScene.instance)
                    .Field<List<GameObject>>("m_prefabs").Value;
                if (prefabs != null && !prefabs.Contains(cloneRoot))
                    prefabs.Add(cloneRoot);

                Dictionary<int, GameObject> namedPrefabs = Traverse.Create(ZNetScene.instance)
                    .Field<Dictionary<int, GameObject>>("m_namedPrefabs").Value;
                if (namedPrefabs != null && !namedPrefabs.ContainsKey(hash))
                    namedPrefabs[hash] = cloneRoot;
            }

            return true;
        }

        /// <summary>
        /// Gives every renderer on the clone, inactive ones included, new copies of its materials
        /// tinted green and switched to alpha blending; each material is copied before editing, so
        /// the source materials stay as they were.
        /// </summary>
        private static void ApplySpectralVisual(GameObject clone)
        {
            Color spectral = new Color(0.35f, 1f, 0.55f, 0.35f);
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = renderer.sharedMaterials;
                Material[] translucent = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = new Material(mats[i]);
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.GetColor("_Color");
                        // RGB is multiplied by the tint and alpha is replaced by 0.35; a white
                        // (1,1,1,1) base becomes (0.35, 1, 0.55, 0.35).
                        m.SetColor("_Color", new Color(c.r * spectral.r, c.g * spectral.g, c.b * spectral.b, spectral.a));
                    }

                    if (m.HasProperty("_Mode"))
                        m.SetFloat("_Mode", 3f); // Standard shader: Transparent
                    if (m.HasProperty("_SrcBlend"))
                        m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    if (m.HasProperty("_DstBlend"))
                        m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    if (m.HasProperty("_ZWrite"))
                        m.SetFloat("_ZWrite", 0f);
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.EnableKeyword("_ALPHABLEND_ON");
                    m.DisableKeyword("_ALPHATEST_ON");
                    m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

                    translucent[i] = m;
                }

                // sharedMaterials returns a copy of the array, so the edited materials take effect
                // only once the new array is assigned back.
                renderer.sharedMaterials = translucent;
            }
        }

        /// <summary>
        /// Linear scan returning the first prefab whose ItemDrop has the given shared name; null
        /// when ObjectDB is absent or nothing matches.
        /// </summary>
        private static GameObject FindItemPrefabBySharedName(string sharedName)
        {
            if (ObjectDB.instance == null)
                return null;

            for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
            {
                GameObject item = ObjectDB.instance.m_items[i];
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared.m_name == sharedName)
                    return item;
            }

            return null;
        }
    }

    /// <summary>
    /// Applies Aswid spectral claw damage ONLY when the local wielder is Aswid and the current
    /// weapon is the claw clone: the hit becomes slash-only, scaled by boss progression.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class Aswid_SpectralClawDamage_Patch
    {
        /// <summary>
        /// Runs before Character.Damage and leaves the hit unchanged unless it comes from the local
        /// player, that player is the race, and the current weapon's prefab name is CloneName.
        /// </summary>
        public static void Prefix(HitData hit)
        {
            if (hit == null)
                return;

            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker != Player.m_localPlayer)
                return;

            if (!AswidRace.IsAswid())
                return;

            ItemDrop.ItemData weapon = Player.m_localPlayer.GetCurrentWeapon();
            if (weapon == null || weapon.m_dropPrefab == null
                || weapon.m_dropPrefab.name != AswidSpectralClaw.CloneName)
                return;

            // The first progression state counts as zero extra stages, so state 3 gives 2 and
            // slash = 5 + 10 × 2 = 25.
            int mult = BossProgressionManager.GetCurrentProgressionState() - 1;

            float slash = AswidSpectralClaw.BaseSlashDamage + (AswidSpectralClaw.SlashDamagePerBoss * mult);

            // Zero all channels, then set slash.

            hit.m_damage.m_damage = 0f;
            hit.m_damage.m_blunt = 0f;
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_pierce = 0f;
            hit.m_damage.m_chop = 0f;
            hit.m_damage.m_pickaxe = 0f;
            hit.m_damage.m_fire = 0f;
            hit.m_damage.m_frost = 0f;
            hit.m_damage.m_lightning = 0f;
            hit.m_damage.m_poison = 0f;
            hit.m_damage.m_spirit = 0f;
        }
    }
}

/*
 * Replaces the black marble and Yggdrasil wood in the cost of the hammer's structural pieces with
 * stone and fine wood while cheap building is on and the local player is a Dvergar, and refunds
 * each placed piece at the rate it was bought for. Collect reads the hammer's build table once and
 * keeps the untouched costs. A per-frame Player.Update postfix calls Apply, which rebuilds the
 * prefab costs from those originals only when the mode or ratios change. Placement stores the
 * ratios in the piece's ZDO, demolition reads them back, and the build menu marks swapped pieces
 * with a race icon.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Dvergar build the black marble and Yggdrasil wood building pieces with
/// stone and fine wood.
///
/// The cost is swapped on the hammer's piece prefabs while the local player
/// is a Dvergar and restored otherwise. Stations, containers, fires, smelters
/// and comfort pieces are left alone.
/// </summary>
public static class DvergarCheapBuilding
{
    /// <summary>
    /// BlackMarble and YggdrasilWood choose which cost entries get replaced; Stone and FineWood are
    /// the item prefabs looked up in ObjectDB as their replacements.
    /// </summary>
    private const string BlackMarble = "BlackMarble";
    private const string YggdrasilWood = "YggdrasilWood";
    private const string Stone = "Stone";
    private const string FineWood = "FineWood";
    /// <summary>
    /// Also the name of the icon child on a build button, used both to create it and to find it
    /// again on later Setup calls.
    /// </summary>
    private const string LabelName = "rov_dvergar_cheap";
    /// <summary>
    /// Usage-flag mask: a piece whose m_usage shares any bit with it counts as structural in
    /// IsBuildingPiece, even outside the two building categories.
    /// </summary>
    private const Piece.UsageTagFlags StructuralTags = (Piece.UsageTagFlags)393340;

    /// <summary>ZDO key holding the stone part the piece was bought for.</summary>
    public const string StoneRatioZdoKey = "RacesOfValheim_DvergarCheapStone";

    /// <summary>ZDO key holding the fine wood part the piece was bought for.</summary>
    public const string WoodRatioZdoKey = "RacesOfValheim_DvergarCheapWood";

    /// <summary>
    /// Maps prefab name to the requirement array read in Collect before any swap. It is never
    /// changed afterwards, so every cheap cost is rebuilt from the real cost and ratios never
    /// compound. It stays null until Collect succeeds, and the other methods treat null as "not
    /// ready".
    /// </summary>
    private static Dictionary<string, Piece.Requirement[]> originals;
    /// <summary>
    /// Same keys as originals: the prefab Piece components whose m_resources Apply overwrites.
    /// </summary>
    private static Dictionary<string, Piece> prefabs;
    /// <summary>
    /// Replacement items cached by Collect for BuildCheap.
    /// </summary>
    private static ItemDrop stoneItem;
    private static ItemDrop fineWoodItem;

    /// <summary>
    /// String includes the live ratios, so changing a ratio in the
    /// configuration manager is applied without needing a relog.
    /// </summary>
    private static string appliedKey = "";

    /// <summary>
    /// Builds the tables once and afterwards returns true at once. It returns false while ObjectDB,
    /// the hammer's table or either replacement item is missing, so callers skip that call and try
    /// again on the next one.
    /// </summary>
    private static bool Collect()
    {
        if (originals != null)
        {
            return true;
        }

        if (ObjectDB.instance == null)
        {
            return false;
        }

        // Each null-conditional step yields null instead of throwing, so a missing hammer or build
        // table ends in the false return below.
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
        stoneItem = ObjectDB.instance.GetItemPrefab(Stone)?.GetComponent<ItemDrop>();
        fineWoodItem = ObjectDB.instance.GetItemPrefab(FineWood)?.GetComponent<ItemDrop>();
        if (table == null || stoneItem == null || fineWoodItem == null)
        {
            return false;
        }

        // Both dictionaries are created only after every lookup succeeded, so a non-null originals
        // guarantees stoneItem and fineWoodItem are set.
        originals = new Dictionary<string, Piece.Requirement[]>();
        prefabs = new Dictionary<string, Piece>();
        foreach (var prefab in table.m_pieces)
        {
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // A piece is kept only if it has a cost, pays some black marble or Yggdrasil wood, and
            // passes the structural filter.
            if (piece == null || piece.m_resources == null || !UsesSwappedMaterial(piece) || !IsBuildingPiece(piece))
            {
                continue;
            }

            // Keyed by prefab name; a second table entry with the same name replaces the first.
            originals[prefab.name] = piece.m_resources;
            prefabs[prefab.name] = piece;
            // Logs the cost at a fixed 3/2 ratio, whatever the configured ratios are.
            Jotunn.Logger.LogInfo("[Dvergar] Cheap building: " + prefab.name + " at " +
                                  (piece.m_craftingStation != null ? piece.m_craftingStation.name : "no station") +
                                  ", " + Describe(piece.m_resources) + " -> " +
                                  Describe(BuildCheap(piece.m_resources, 3, 2)) + " (at 3/2)");
        }

        Jotunn.Logger.LogInfo($"[Dvergar] Cheap building: {originals.Count} pieces.");
        return true;
    }

    /// <summary>
    /// Returns true on the first entry whose item is BlackMarble or YggdrasilWood. Entries without
    /// an item are skipped, and an empty cost gives false.
    /// </summary>
    private static bool UsesSwappedMaterial(Piece piece)
    {
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null)
            {
                continue;
            }

            var name = req.m_resItem.name;
            if (name == BlackMarble || name == YggdrasilWood)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Three gates. The piece must be in a building category or carry a StructuralTags bit. Its
    /// usage must not have the 2 bit set. It must have no station, extension, container, fire or
    /// smelter on itself or its children, and no comfort.
    /// </summary>
    private static bool IsBuildingPiece(Piece piece)
    {
        var structural = piece.m_category == Piece.PieceCategory.BuildingWorkbench
                         || piece.m_category == Piece.PieceCategory.BuildingStonecutter
                         || (piece.m_usage & StructuralTags) != 0;
        if (!structural)
        {
            return false;
        }

        // This check runs after the structural test, so a piece with this bit is dropped even when
        // its category qualifies.
        if ((piece.m_usage & (Piece.UsageTagFlags)2) != 0)
        {
            return false;
        }

        return piece.GetComponentInChildren<CraftingStation>() == null &&
               piece.GetComponentInChildren<StationExtension>() == null &&
               piece.GetComponentInChildren<Container>() == null &&
               piece.GetComponentInChildren<Fireplace>() == null &&
               piece.GetComponentInChildren<Smelter>() == null &&
               piece.m_comfort <= 0;
    }

    /// <summary>
    /// Converts each swapped entry and merges entries that end on the same item. Example at 3/2:
    /// [BlackMarble 2, Stone 4] gives Stone 6 first, then the Stone 4 is added to it, so the result
    /// is [Stone 10].
    /// </summary>
    private static Piece.Requirement[] BuildCheap(Piece.Requirement[] original, int stoneRatio, int woodRatio)
    {
        var result = new List<Piece.Requirement>();
        foreach (var req in original)
        {
            var item = req.m_resItem;
            var amount = req.m_amount;
            if (item != null && item.name == BlackMarble)
            {
                item = stoneItem;
                amount *= stoneRatio;
            }
            else if (item != null && item.name == YggdrasilWood)
            {
                item = fineWoodItem;
                amount *= woodRatio;
            }

            // Entries with no item are never merged; each is added as its own entry.
            var existing = item != null ? result.Find(r => r.m_resItem == item) : null;
            if (existing != null)
            {
                // Only changes objects created in this call, so the original arrays passed in are
                // never modified.
                existing.m_amount += amount;
            }
            else
            {
                // A merged entry keeps the recover, upgrade and per-level settings of the entry
                // that started it.
                result.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = amount,
                    m_extraAmountOnlyOneIngredient = req.m_extraAmountOnlyOneIngredient,
                    m_amountPerLevel = req.m_amountPerLevel,
                    m_upgraderResource = req.m_upgraderResource,
                    m_recover = req.m_recover
                });
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Used for logging only. Entries without an item are left out, and an all-empty cost gives an
    /// empty string.
    /// </summary>
    private static string Describe(Piece.Requirement[] reqs)
    {
        var parts = new List<string>();
        foreach (var req in reqs)
        {
            if (req.m_resItem != null)
            {
                parts.Add($"{req.m_amount} {req.m_resItem.name}");
            }
        }

        return string.Join(", ", parts);
    }

    /// <summary>Sets every recorded piece's cost, returning true when that changed anything.</summary>
    private static bool Apply(bool cheap)
    {
        // Ratios are read live on every call, so a config edit is noticed on the next frame.
        var stone = DvergarConfigManagement.CheapStonePerBlackMarble.Value;
        var wood = DvergarConfigManagement.CheapFineWoodPerYggdrasil.Value;
        // An empty key means original costs are in force. appliedKey starts empty because the
        // prefabs start with their original costs, so a first call with cheap false changes
        // nothing.
        var key = cheap ? stone + "/" + wood : "";
        // Unchanged mode and ratios return here, so the per-frame call does no work. Changing 3/2
        // to 4/2 produces a new key and a rebuild.
        if (key == appliedKey)
        {
            return false;
        }

        // Every cost is rebuilt from the stored original, never from the currently applied array.
        foreach (var original in originals)
        {
            if (prefabs.TryGetValue(original.Key, out var prefab) && prefab != null)
            {
                prefab.m_resources = cheap ? BuildCheap(original.Value, stone, wood) : original.Value;
            }
        }

        appliedKey = key;
        return true;
    }

    /// <summary>True when the piece is one this class is currently paying cheap for.</summary>
    private static bool IsSwapped(Piece piece)
    {
        // A non-empty appliedKey means cheap costs are currently applied. The piece is matched by
        // prefab name against the recorded set. Before Collect succeeds this is always false.
        return appliedKey != "" && piece != null && originals != null &&
               originals.ContainsKey(Utils.GetPrefabName(piece.gameObject.name));
    }

    /// <summary>Building menu is built once, so it is rebuilt when the race changes.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Dvergar_CheapBuildingSync_Patch
    {
        /// <summary>
        /// Runs after every Player's Update. Only the local player drives the swap, and nothing
        /// happens until Collect has succeeded.
        /// </summary>
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Collect())
            {
                return;
            }

            // Switching either the setting or the race off restores the original costs on the next
            // frame.
            if (Apply(DvergarConfigManagement.CheapBuildingEnabled.Value && DvergarRace.IsDvergar()))
            {
                // The private menu-rebuild method is invoked through reflection. It runs only when
                // Apply reports a change, so the menu is rebuilt once per switch rather than every
                // frame.
                Traverse.Create(__instance).Method("UpdateAvailablePiecesList").GetValue();
            }
        }
    }

    /// <summary>Records which ratio a piece was bought for, as it is placed.</summary>
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    public static class Dvergar_CheapBuildingTag_Patch
    {
        /// <summary>
        /// Placement is tagged only while cheap costs are applied and the piece is a recorded one.
        /// </summary>
        public static void Postfix(Piece __instance)
        {
            if (!IsSwapped(__instance))
            {
                return;
            }

            var nview = __instance.GetComponent<ZNetView>();
            // Only the ZDO owner writes, so other clients never set values on a ZDO they don't
            // own.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            // Stores the live config ratios, which are the ones the cheap cost was built from.
            nview.GetZDO().Set(StoneRatioZdoKey, DvergarConfigManagement.CheapStonePerBlackMarble.Value);
            nview.GetZDO().Set(WoodRatioZdoKey, DvergarConfigManagement.CheapFineWoodPerYggdrasil.Value);
        }
    }

    /// <summary>
    /// Gives back what the piece at that placement was bought for, even if the
    /// race or the ratio has changed since, so no material is created or lost.
    /// Pieces without a recorded ratio give back their original cost.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "DropResources")]
    public static class Dvergar_CheapBuildingRefund_Patch
    {
        /// <summary>
        /// A prefix, so the instance's m_resources is replaced before the original DropResources
        /// method runs and reads it.
        /// </summary>
        public static void Prefix(Piece __instance)
        {
            if (!Collect())
            {
                return;
            }

            // Pieces outside the recorded set keep whatever cost they carry.
            if (!originals.TryGetValue(Utils.GetPrefabName(__instance.gameObject.name), out var original))
            {
                return;
            }

            var nview = __instance.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // A missing key or missing ZDO reads 0. An untagged piece therefore gets its original
            // cost, while a piece tagged 3 and 2 gets the cheap cost rebuilt at 3/2, whatever the
            // config is now.
            var stone = zdo?.GetInt(StoneRatioZdoKey, 0) ?? 0;
            var wood = zdo?.GetInt(WoodRatioZdoKey, 0) ?? 0;
            // Only this placed instance's array is set; the prefab is untouched.
            __instance.m_resources = stone > 0 && wood > 0 ? BuildCheap(original, stone, wood) : original;
        }
    }

    /// <summary>
    /// Marks, in the corner of the button, the pieces a Dvergar builds with
    /// stone and fine wood.
    /// </summary>
    [HarmonyPatch(typeof(BuildUiPieceButton), "Setup")]
    public static class Dvergar_CheapBuildingLabel_Patch
    {
        /// <summary>
        /// Buttons are set up again when the menu rebuilds, so the label is created, shown or
        /// hidden to match the current swap state.
        /// </summary>
        public static void Postfix(BuildUiPieceButton __instance, Piece pieceInfo)
        {
            var swapped = IsSwapped(pieceInfo);
            var existing = __instance.transform.Find(LabelName);
            // A label object is created only when a piece first needs one; unswapped buttons never
            // get one.
            if (existing == null)
            {
                if (!swapped)
                {
                    return;
                }

                existing = CreateLabel(__instance.transform);
            }

            // A reused button that now shows an unswapped piece has its label hidden rather than
            // destroyed.
            if (existing.gameObject.activeSelf != swapped)
            {
                existing.gameObject.SetActive(swapped);
            }
        }

        private static Transform CreateLabel(Transform button)
        {
            var obj = new GameObject(LabelName, typeof(RectTransform));
            obj.transform.SetParent(button, false);
            var rect = (RectTransform)obj.transform;
            // Pivot and anchors both sit at the button's bottom-right corner, so the 22×22 icon is
            // inset 2 units left and up from that corner.
            rect.pivot = new Vector2(1f, 0f);
            rect.anchorMax = rect.anchorMin = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-2f, 2f);
            rect.sizeDelta = new Vector2(22f, 22f);

            var image = obj.AddComponent<UnityEngine.UI.Image>();
            image.sprite = RacesOfValheim.RaceIcon("Dvergar");
            image.preserveAspect = true;
            // With raycastTarget off, the icon doesn't block clicks meant for the button beneath
            // it.
            image.raycastTarget = false;
            return obj.transform;
        }
    }
}

using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Logger = Jotunn.Logger;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
/// <summary>
/// Trenta's Composter pipeline. Everything is a Jotunn clone of a stock prefab:
/// <list type="bullet">
/// <item>RotSeed = Ancient Seed recoloured</item>
/// <item>Fertilizer = Entrails recoloured; used on an aimed crop (<see cref="TrentaFertilizerUsePatch"/>)</item>
/// <item>TrentaComposter = fermenter prefab with its Fermenter swapped for a ComposterBehaviour; built with the Hammer, made known by <see cref="TrentaComposterKnownPatch"/></item>
/// </list>
/// </summary>
public static class TrentaComposter
{
    /// <summary>
    /// Pickable prefab names the Composter will grow: crops, wild crops, mushrooms and herbs,
    /// berry bushes and vines. Anything else is refused as <see cref="GrowOutcome.NotGrowable"/>
    /// unless it yields a vegan food item.
    /// </summary>
    public static readonly HashSet<string> GrowablePickables = new HashSet<string>
    {
        // Crops
        "Pickable_Carrot", "Pickable_Turnip", "Pickable_Onion", "Pickable_Barley",
        "Pickable_Flax", "Pickable_SeedCarrot", "Pickable_SeedOnion", "Pickable_SeedTurnip",
        // Wild crops
        "Pickable_Barley_Wild", "Pickable_Flax_Wild",
        // Vegan mushrooms + wild herbs
        "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Mushroom_blue",
        "Pickable_Mushroom_Magecap", "Pickable_Mushroom_JotunPuffs", "Pickable_SmokePuff",
        "Pickable_Thistle", "Pickable_Dandelion", "Pickable_Fiddlehead",
        // Vegan berry bushes
        "RaspberryBush", "BlueberryBush", "CloudberryBush",
        // Vines
        "VineGreen", "VineAsh",
    };

    /// <summary>
    /// Result of <see cref="TryGrow"/>, for the caller's player-facing message.
    /// </summary>
    public enum GrowOutcome
    {
        /// <summary>Nothing aimed at.</summary>
        NoTarget,
        /// <summary>Not something the Composter grows (see <see cref="GrowablePickables"/>).</summary>
        NotGrowable,
        /// <summary>A growable Pickable that's already ripe — nothing to encourage; fertilizer isn't consumed.</summary>
        AlreadyRipe,
        /// <summary>A Plant that is not <see cref="Plant.Status"/>.Healthy; fertilizer isn't consumed.</summary>
        Unhealthy,
        /// <summary>Grew (Plant) or re-ripened (Pickable).</summary>
        Grown,
    }

    public static void Register()
    {
        RegisterRotSeed();
        RegisterFertilizer();
        RegisterPiece();
    }

    /// <summary>
    /// True when <paramref name="item"/> is Trenta's Fertilizer. Called by
    /// <see cref="TrentaFertilizerUsePatch"/> before any other use handling.
    /// </summary>
    public static bool IsFertilizer(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        if (item.m_dropPrefab != null)
            return item.m_dropPrefab.name == "Fertilizer";
        return item.m_shared.m_name == "$rov_item_trenta_fertilizer_name";
    }

    /// <summary>
    /// Trenta's Rot Seed — Ancient Seed recoloured, registered as a material.
    /// </summary>
    private static void RegisterRotSeed()
    {
        var clone = PrefabManager.Instance.CreateClonedPrefab("RotSeed", "AncientSeed");
        if (clone == null)
        {
            Logger.LogWarning("[Trenta] Could not clone AncientSeed; Rot Seed not registered.");
            return;
        }
        Recolour(clone, TrentaConfig.RotSeedTint);
        var drop = clone.GetComponent<ItemDrop>();
        if (drop == null) return;
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$rov_item_trenta_rotseed_name";
        shared.m_description = "$rov_item_trenta_rotseed_desc";
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_weight = 0.5f;
        shared.m_maxStackSize = 20;
        ItemManager.Instance.AddItem(new CustomItem(clone, fixReference: false));
    }

    /// <summary>
    /// Trenta's Fertilizer — Entrails recoloured, a consumable with its food values and
    /// consume effect stripped, using the Guck icon.
    /// </summary>
    private static void RegisterFertilizer()
    {
        var clone = PrefabManager.Instance.CreateClonedPrefab("Fertilizer", "Entrails");
        if (clone == null)
        {
            Logger.LogWarning("[Trenta] Could not clone Entrails; Fertilizer not registered.");
            return;
        }
        Recolour(clone, TrentaConfig.FertilizerTint);
        var drop = clone.GetComponent<ItemDrop>();
        if (drop == null) return;
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$rov_item_trenta_fertilizer_name";
        shared.m_description = "$rov_item_trenta_fertilizer_desc";
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        // Entrails is edible; its food fields are cleared so using the Fertilizer never eats it.
        shared.m_food = 0f;
        shared.m_foodStamina = 0f;
        shared.m_foodEitr = 0f;
        shared.m_foodBurnTime = 0f;
        shared.m_foodRegen = 0f;
        shared.m_consumeStatusEffect = null;
        shared.m_weight = 0.5f;
        shared.m_maxStackSize = 50;
        var icon = BorrowIcon("Guck");
        if (icon != null) shared.m_icons = new[] { icon };
        ItemManager.Instance.AddItem(new CustomItem(clone, fixReference: false));
    }

    /// <summary>
    /// Trenta's Composter — a clone of the Fermenter prefab with a ComposterBehaviour added in
    /// place of its Fermenter. All Switches on the clone are removed and a single fresh one is
    /// added, renamed to the Composter. The piece is built with the Hammer.
    /// </summary>
    private static void RegisterPiece()
    {
        var clone = PrefabManager.Instance.CreateClonedPrefab("TrentaComposter", "fermenter");
        if (clone == null)
        {
            Logger.LogWarning("[Trenta] Could not clone fermenter; Composter not registered.");
            return;
        }
        {
            var fermenter = clone.GetComponentInChildren<Fermenter>(includeInactive: true);
            if (fermenter == null)
            {
                Logger.LogWarning("[Trenta] fermenter clone has no Fermenter; Composter not registered.");
                return;
            }
            var composter = fermenter.gameObject.AddComponent<ComposterBehaviour>();
            composter.m_topObject = fermenter.m_topObject;
            composter.m_fermentingObject = fermenter.m_fermentingObject;
            composter.m_readyObject = fermenter.m_readyObject;
            composter.m_outputPoint = fermenter.m_outputPoint;
            composter.m_addedEffects = fermenter.m_addedEffects;
            composter.m_tapEffects = fermenter.m_tapEffects;
            composter.m_spawnEffects = fermenter.m_spawnEffects;
            composter.m_capacity = TrentaConfig.ComposterCapacity;
            composter.m_compostSeconds = TrentaConfig.ComposterCompostSeconds;
            composter.m_yield = TrentaConfig.ComposterYield;
            // Every Switch in the clone goes.
            foreach (var s in clone.GetComponentsInChildren<Switch>(includeInactive: true))
                if (s != null) UnityEngine.Object.DestroyImmediate(s);
            UnityEngine.Object.DestroyImmediate(fermenter);
            composter.m_switch = composter.gameObject.AddComponent<Switch>();
            composter.m_switch.m_name = "$rov_piece_trenta_composter_name";
        }
        AswidBloodRefinery.StripOffensive(clone, "TrentaComposter");
        clone.transform.localScale = Vector3.one * TrentaConfig.ComposterScale;
        BuildRotVfx(clone.transform);
        var piece = clone.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_craftingStation = null;
            piece.m_resources = new Piece.Requirement[0];
            piece.m_name = "$rov_piece_trenta_composter_name";
        }
        var pieceConfig = new PieceConfig
        {
            Name = "$rov_piece_trenta_composter_name",
            Description = "$rov_piece_trenta_composter_desc",
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Crafting,
            Requirements = new[]
            {
                new RequirementConfig("RotSeed", 1, 0, true),
                new RequirementConfig("Wood", 20, 0, true),
                new RequirementConfig("Resin", 10, 0, true),
                new RequirementConfig("Bronze", 5, 0, true),
            },
        };
        PieceManager.Instance.AddPiece(new CustomPiece(clone, fixReference: false, pieceConfig));
    }

    /// <summary>
    /// Copies the Draugr's looping particle systems (skipping drip, drop, rain and splash
    /// systems) under a "ComposterVFX" child of the composter.
    /// </summary>
    private static void BuildRotVfx(Transform root)
    {
        var src = PrefabManager.Cache.GetPrefab<GameObject>("Draugr");
        if (src == null)
        {
            Logger.LogWarning("[Trenta] Composter: could not find VFX source prefab 'Draugr'.");
            return;
        }
        var go = new GameObject("ComposterVFX");
        go.transform.SetParent(root, false);
        go.transform.localPosition = TrentaConfig.ComposterVfxLocalPosition;
        foreach (var sourceSystem in src.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (sourceSystem == null) continue;
            bool loop = sourceSystem.main.loop;   // only the looping cores — one-shot systems play once
            if (!loop) continue;
            string lowerName = sourceSystem.gameObject.name.ToLowerInvariant();
            if (lowerName.Contains("drip") || lowerName.Contains("drop") ||
                lowerName.Contains("rain") || lowerName.Contains("splash"))
                continue;
            var emitter = Object.Instantiate(sourceSystem.gameObject, go.transform);
            emitter.name = sourceSystem.gameObject.name;
            emitter.SetActive(true);
            emitter.transform.localPosition = Vector3.zero;
            emitter.transform.localRotation = sourceSystem.transform.localRotation;
        }
    }

    public static void EnsureKnown(Player player)
    {
        if (player == null) return;
        var prefab = PrefabManager.Instance.GetPrefab("TrentaComposter");
        var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null) return;
        var traverse = Traverse.Create(player);
        traverse.Method("AddKnownPiece", piece).GetValue();
        traverse.Method("UpdateAvailablePiecesList").GetValue();
    }

    /// <summary>
    /// Resolves the aimed object up the parent chain to a Plant or a growable Pickable. A
    /// healthy Plant grows via <see cref="Plant.Grow"/>; a picked Pickable is re-armed with
    /// <see cref="Pickable.SetPicked"/>(false). Ownership is claimed first in both cases.
    /// </summary>
    public static GrowOutcome TryGrow(GameObject candidate)
    {
        if (candidate == null) return GrowOutcome.NoTarget;
        var plant = candidate.GetComponentInParent<Plant>();
        if (plant != null)
        {
            if (plant.GetStatus() != Plant.Status.Healthy) return GrowOutcome.Unhealthy;
            var znv = plant.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return GrowOutcome.NotGrowable;
            znv.ClaimOwnership();
            plant.Grow();
            return GrowOutcome.Grown;
        }
        var pickable = candidate.GetComponentInParent<Pickable>();
        if (pickable != null)
        {
            if (!IsGrowablePickable(pickable)) return GrowOutcome.NotGrowable;
            if (!pickable.GetPicked()) return GrowOutcome.AlreadyRipe;
            var znv = pickable.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return GrowOutcome.NotGrowable;
            znv.ClaimOwnership();
            pickable.SetPicked(false);
            return GrowOutcome.Grown;
        }
        return GrowOutcome.NotGrowable;
    }

    /// <summary>
    /// Named in <see cref="GrowablePickables"/>, or a Pickable whose item is in
    /// <c>TrentaConfig.VeganFoodPrefabNames</c>.
    /// </summary>
    private static bool IsGrowablePickable(Pickable pickable)
    {
        if (GrowablePickables.Contains(Utils.GetPrefabName(pickable.gameObject))) return true;
        var itemDrop = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
        if (itemDrop == null) return false;
        return TrentaConfig.VeganFoodPrefabNames.Contains(Utils.GetPrefabName(pickable.m_itemPrefab));
    }

    /// <summary>
    /// Applies one Fertilizer to whatever the player is aimed at. <paramref name="inventory"/>
    /// (or the player's own when null) loses one Fertilizer only on a successful grow.
    /// </summary>
    public static void UseFertilizer(Player player, Inventory inventory, ItemDrop.ItemData item)
    {
        if (player == null || item == null) return;
        if (inventory == null) inventory = player.GetInventory();
        switch (TryGrow(player.GetHoverObject()))
        {
            case GrowOutcome.Grown:
                if (inventory != null) inventory.RemoveItem(item, 1);
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trenta_grows"));
                break;
            case GrowOutcome.AlreadyRipe:
                // Nothing was wasted — the crop was already done growing.
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trenta_ripe_already"));
                break;
            case GrowOutcome.Unhealthy:
                // Fertilizer is not consumed.
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trenta_this_one_not_well_nothing"));
                break;
            case GrowOutcome.NoTarget:
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trenta_nothing_there_feed"));
                break;
            default:
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                break;
        }
    }

    /// <summary>
    /// Tints every material of every non-particle renderer (fresh instances via the
    /// <c>materials</c> getter) and clears their emission.
    /// </summary>
    private static void Recolour(GameObject root, Color tint)
    {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer) continue;
            foreach (var mat in renderer.materials)
            {
                if (mat == null) continue;
                mat.color = tint;
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            }
        }
    }

    private static Sprite BorrowIcon(string prefabName)
    {
        var prefab = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
        var icons = prefab != null && prefab.m_itemData != null && prefab.m_itemData.m_shared != null
            ? prefab.m_itemData.m_shared.m_icons
            : null;
        if (icons != null && icons.Length > 0 && icons[0] != null)
            return icons[0];
        Logger.LogWarning($"[Trenta] Could not borrow the icon from '{prefabName}'.");
        return null;
    }
}

/// <summary>
/// On the local player's spawn, makes the Composter and Trenta's other pieces known.
/// </summary>
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class TrentaComposterKnownPatch
{
    public static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        TrentaComposter.EnsureKnown(__instance);
        TrentaHeartwoodGrove.EnsureKnown(__instance);
        TrentaElderRoot.EnsureKnown(__instance);
        FurlingCrops.EnsureKnown(__instance);
    }
}

/// <summary>
/// Routes the local player's use of a Fertilizer to <see cref="TrentaComposter.UseFertilizer"/>
/// and skips the stock use handling.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "UseItem")]
public static class TrentaFertilizerUsePatch
{
    public static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
    {
        var player = __instance as Player;
        if (player == null || player != Player.m_localPlayer) return true;
        if (!TrentaComposter.IsFertilizer(item)) return true;
        TrentaComposter.UseFertilizer(player, inventory, item);
        return false;
    }
}
}

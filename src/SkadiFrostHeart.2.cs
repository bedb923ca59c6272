/*
 * Registers a sellable material by cloning the FreezeGland prefab under a new name, running
 * SkadiIce.Apply on the clone, rewriting its shared item data and handing it to Jotunn's
 * ItemManager. Register logs a warning and registers nothing if the clone or its ItemDrop data is
 * missing.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim;

/// <summary>
/// Skadi's alternate frost-heart drop, the "Greater Frost Heart". Built on a clone of
/// <c>FreezeGland</c>, leaving the original item untouched.
/// </summary>
public static class SkadiFrostHeart
{
    /// <summary>
    /// Price feeds both m_value and the log line.
    /// </summary>
    public const string PrefabName = "GreaterFrostHeart";
    public const string DisplayName = "$rov_item_skadi_greaterfrostheart_name";
    public const int Price = 1500;
    private const string SourcePrefab = "FreezeGland";

    public static void Register()
    {
        var go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, SourcePrefab);
        if (go == null)
        {
            Logger.LogWarning("[Skadi] Could not clone FreezeGland; "
                + $"{DisplayName} not registered.");
            return;
        }

        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
        {
            Logger.LogWarning("[Skadi] FreezeGland clone has no usable ItemDrop; "
                + $"{DisplayName} not registered.");
            return;
        }

        // Runs before the shared fields are rewritten and before AddItem, on the clone only.
        SkadiIce.Apply(go);

        var shared = drop.m_itemData.m_shared;
        shared.m_name = DisplayName;
        shared.m_description = "$rov_item_skadi_greaterfrostheart_desc";
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_weight = 0.5f;
        shared.m_maxStackSize = 10;
        shared.m_value = Price;

        // Passing false skips Jotunn's mock-reference fixing for this prefab.
        ItemManager.Instance.AddItem(new CustomItem(go, false));
        Logger.LogInfo($"[Skadi] {DisplayName} registered at {Price} coins.");
    }
}

/*
 * Clones FreezeGland through Jotunn's PrefabManager, passes the clone to SkadiIce.Apply, and
 * rewrites its shared item data as a stackable Material worth Price. It then adds the clone to the
 * ItemManager. If cloning fails, or the clone lacks an ItemDrop with item and shared data, it logs
 * a warning and registers nothing.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // The Greater Frost Heart, cloned from the game's Freeze Gland.
    public static class SkadiFrostHeart
    {
        public const string PrefabName = "GreaterFrostHeart";
        public const string DisplayName = "$rov_item_skadi_greaterfrostheart_name";

        public const int Price = 1500;

        const string SourcePrefab = "FreezeGland";

        public static void Register()
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, SourcePrefab);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Skadi] Could not clone " + SourcePrefab
                    + "; " + DisplayName + " not registered.");
                return;
            }

            var drop = prefab.GetComponent<ItemDrop>();
            // All three links are checked because the writes below go through
            // drop.m_itemData.m_shared; any missing link stops registration instead of throwing.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Jotunn.Logger.LogWarning("[Skadi] " + SourcePrefab + " clone has no usable ItemDrop; "
                    + DisplayName + " not registered.");
                return;
            }

            SkadiIce.Apply(prefab);

            var shared = drop.m_itemData.m_shared;
            shared.m_name = DisplayName;
            shared.m_description = "$rov_item_skadi_greaterfrostheart_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 0.5f;
            shared.m_maxStackSize = 10;
            shared.m_value = Price;

            // Only reached when every earlier step succeeded, so each Register call adds the item
            // at most once.
            var item = new CustomItem(prefab, /* fixReference */ false);
            ItemManager.Instance.AddItem(item);

            Jotunn.Logger.LogInfo("[Skadi] " + DisplayName + " registered at " + Price + " coins.");
        }
    }
}

// Stand-in for the Jotunn mod library: CustomItem (an item prefab a mod adds).
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        public BepInPlugin SourceMod { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            // fixReference is ignored here. In Jotunn it marks the prefab so that its mock
            // references are replaced with the game's real objects.
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            SourceMod = ModSource.FromCaller();
        }

        // A clone of a vanilla item, renamed.
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            SourceMod = ModSource.FromCaller();
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
            : this(name, basePrefabName)
        {
            if (ItemDrop != null && itemConfig != null)
            {
                ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
                if (itemConfig.Name != null)
                {
                    shared.m_name = itemConfig.Name;
                }
                if (itemConfig.Description != null)
                {
                    shared.m_description = itemConfig.Description;
                }
            }
        }
    }
}

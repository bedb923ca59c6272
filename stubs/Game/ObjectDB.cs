// Stand-in for the game's own assembly: ObjectDB, the registry of items, recipes and status effects.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Rebuilds the hash lookup; two items whose names hash alike make it throw, as in the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash.Add(item.name.GetStableHashCode(), item);
                // A registered item's own data names its prefab (the plugin eats and compares prefab item data).
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData.m_dropPrefab == null)
                {
                    drop.m_itemData.m_dropPrefab = item;
                }
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    // Items added to m_items after the last UpdateRegisters are found too.
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                return candidate;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }
}

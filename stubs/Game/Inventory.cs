// Stand-in for the game's own assembly: Inventory (a grid of items with stacking).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public string m_name = "";
    public Sprite[] m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite[] bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(i => i.m_equipped);
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            weight += item.GetWeight();
        }
        return weight;
    }

    public void Changed()
    {
        if (m_onChanged != null)
        {
            m_onChanged();
        }
    }

    // An item answers to its shared name ($token) and to its prefab's name.
    private static bool Matches(ItemDrop.ItemData item, string name)
    {
        return item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name);
    }

    // ---- slots ----

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    // Room for the amount: free space on matching stacks plus whole free slots.
    private int FreeSpaceFor(ItemDrop.ItemData.SharedData shared, int quality)
    {
        int space = GetEmptySlots() * Math.Max(1, shared.m_maxStackSize);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == shared.m_name && item.m_quality == quality)
            {
                space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
            }
        }
        return space;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        return CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        return FreeSpaceFor(item.m_shared, item.m_quality) >= stack;
    }

    // ---- adding ----

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>
    /// worldLevelBased is ignored in this stub and m_worldLevel is never set, whereas the game can
    /// stamp the new item with the current world level.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_durability = item.GetMaxDurability();
        if (!AddItem(item))
        {
            return null;
        }
        return item;
    }

    // Adds the item, topping up matching stacks first; true when all of it fitted.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack))
        {
            return false;
        }
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (left <= 0)
                {
                    break;
                }
                if (other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
                {
                    int take = Math.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
                    if (take > 0)
                    {
                        other.m_stack += take;
                        left -= take;
                    }
                }
            }
        }
        bool first = true;
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0)
            {
                Changed();
                return false;
            }
            // The item itself fills the first slot, copies the rest (never the same object twice).
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>
    /// This stub has no bounds check, so a slot outside the grid is accepted. An occupied slot
    /// always gives false, even when it holds a matching stack that the game would top up.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || GetItemAt(x, y) != null)
        {
            return false;
        }
        ItemDrop.ItemData placed = item.Clone();
        placed.m_stack = amount;
        placed.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(placed);
        Changed();
        return true;
    }

    // ---- finding and counting ----

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return item != null && m_inventory.Contains(item);
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so an item's world level never affects the answer.
    /// A name also matches the prefab's name (see Matches), not only the shared name.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name))
            {
                return true;
            }
        }
        return false;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            bool nameMatches = isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : Matches(item, name);
            if (nameMatches && (quality < 0 || item.m_quality == quality))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// matchWorldLevel is ignored here, as in HaveItem, so stacks of every world level are counted.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name) && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    // ---- removing ----

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    // Takes the amount from matching stacks, smallest first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> matches = m_inventory.FindAll(i => Matches(i, name) && (itemQuality < 0 || i.m_quality == itemQuality));
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0)
            {
                break;
            }
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }
}

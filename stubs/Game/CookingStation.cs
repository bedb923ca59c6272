// Stand-in for the game's own assembly: CookingStation. Items cook in slots (done at the cook time, burnt at twice it) and are taken out by RPC.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public string m_name = "CookingStation";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;

    private ZNetView m_nview;
    /// <summary>
    /// Slots live only in these local arrays, not on the ZDO as in the game's station, so other
    /// peers never see what is cooking.
    /// </summary>
    private string[] m_slotItems = new string[0];
    private float[] m_slotTimes = new float[0];
    private float m_fuel;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        int count = m_slots != null ? m_slots.Length : 0;
        m_slotItems = new string[count];
        m_slotTimes = new float[count];
        if (m_nview != null)
        {
            m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        }
    }

    private void Update()
    {
        if (!IsFireLit())
        {
            return;
        }
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            if (!string.IsNullOrEmpty(m_slotItems[i]))
            {
                m_slotTimes[i] += Time.deltaTime;
            }
        }
    }

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out ItemConversion conversion)
    {
        itemName = m_slotItems[slot];
        cookedTime = m_slotTimes[slot];
        conversion = string.IsNullOrEmpty(itemName) ? null : GetItemConversion(itemName);
        status = Status.NotDone;
        if (conversion != null && cookedTime >= conversion.m_cookTime * 2f)
        {
            status = Status.Burnt;
        }
        else if (conversion != null && cookedTime >= conversion.m_cookTime)
        {
            status = Status.Done;
        }
    }

    private bool IsEmpty()
    {
        foreach (string item in m_slotItems)
        {
            if (!string.IsNullOrEmpty(item))
            {
                return false;
            }
        }
        return true;
    }

    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status, out ItemConversion conversion);
            if (!string.IsNullOrEmpty(item) && status != Status.NotDone)
            {
                return true;
            }
        }
        return false;
    }

    private bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    private float GetFuel()
    {
        return m_fuel;
    }

    // Fire is always there when the station needs it; fuel is needed only by stations that use it.
    private bool IsFireLit()
    {
        // m_requireFire is never read; the game's station, when it is set, looks for a burning
        // area at its fire points.
        return !m_useFuel || m_fuel > 0f;
    }

    private void RPC_AddItem(long sender, string itemName, bool fromPlayer)
    {
        if (!IsItemAllowed(itemName))
        {
            return;
        }
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            if (string.IsNullOrEmpty(m_slotItems[i]))
            {
                m_slotItems[i] = itemName;
                m_slotTimes[i] = 0f;
                return;
            }
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_fuel < m_maxFuel)
        {
            m_fuel += 1f;
        }
    }

    // Takes out the first done or burnt item, as the cooked item, at that point.
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status, out ItemConversion conversion);
            if (string.IsNullOrEmpty(item) || status == Status.NotDone)
            {
                continue;
            }
            m_slotItems[i] = null;
            m_slotTimes[i] = 0f;
            // Fuel drops by one per item taken out, where the game's station burns fuel steadily
            // over time.
            if (m_useFuel && m_fuel > 0f)
            {
                m_fuel = Mathf.Max(0f, m_fuel - 1f);
            }
            // A burnt item yields nothing here, while the game's station spawns its overcooked
            // item in its place.
            if (status == Status.Done && conversion.m_to != null)
            {
                UnityEngine.Object.Instantiate(conversion.m_to.gameObject, userPoint, Quaternion.identity);
            }
            return;
        }
    }

    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveDoneItem())
        {
            return false;
        }
        RPC_RemoveDoneItem(ZDOMan.GetSessionID(), user != null ? user.transform.position : transform.position, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

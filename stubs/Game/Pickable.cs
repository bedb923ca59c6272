// Stand-in for the game's own assembly: Pickable (picked once, it drops its item and waits to be re-armed).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;

    private ZNetView m_nview;
    private bool m_picked;
    private double m_pickedTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_picked = m_nview.GetZDO().GetBool("picked", false);
        }
    }

    // Grows back m_respawnTimeMinutes of world time after it was picked (never when that is 0).
    private void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || ZNet.instance == null)
        {
            return;
        }
        if (ZNet.instance.GetTimeSeconds() - m_pickedTime >= m_respawnTimeMinutes * 60f)
        {
            SetPicked(false);
        }
    }

    public bool GetPicked()
    {
        return m_picked;
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (picked && ZNet.instance != null)
        {
            // The pick time lives only in this field and starts at 0 after loading; the game keeps
            // it on the ZDO beside the picked flag.
            m_pickedTime = ZNet.instance.GetTimeSeconds();
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("picked", picked);
        }
    }

    public string GetHoverText()
    {
        // Only the name here; the game adds the pick prompt.
        return m_picked ? "" : GetHoverName();
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName))
        {
            return m_overrideName;
        }
        return m_itemPrefab != null ? m_itemPrefab.name : "";
    }

    // Drops the item and the extra drops beside the pickable.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat)
        {
            return false;
        }
        List<GameObject> drops = new List<GameObject>();
        for (int i = 0; i < m_amount && m_itemPrefab != null; i++)
        {
            drops.Add(m_itemPrefab);
        }
        drops.AddRange(m_extraDrops.GetDropList());
        DropTable.Spawn(drops, transform.position);
        SetPicked(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

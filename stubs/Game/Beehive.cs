// Stand-in for the game's own assembly: Beehive (honey builds up with time; taking it drops the honey items).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Beehive";
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;

    private GameObject m_beeEffect;
    private ZNetView m_nview;
    private int m_level;
    private float m_progress;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        int level = GetHoneyLevel();
        if (level >= m_maxHoney || m_secPerUnit <= 0f)
        {
            return;
        }
        // Honey builds from the frame time alone. The game also counts only while the hive stands
        // in a fitting biome with enough free space around it.
        m_progress += Time.deltaTime;
        if (m_progress >= m_secPerUnit)
        {
            m_progress -= m_secPerUnit;
            SetHoneyLevel(level + 1);
        }
    }

    private int GetHoneyLevel()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetInt("level", 0);
        }
        return m_level;
    }

    private void SetHoneyLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("level", level);
        }
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetHoneyLevel() + "/" + m_maxHoney + ")";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    // Takes the honey out as item drops.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        int level = GetHoneyLevel();
        if (level <= 0 || m_honeyItem == null)
        {
            return false;
        }
        List<GameObject> drops = new List<GameObject>();
        for (int i = 0; i < level; i++)
        {
            drops.Add(m_honeyItem.gameObject);
        }
        DropTable.Spawn(drops, transform.position);
        SetHoneyLevel(0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

// Stand-in for the game's own assembly: MineRock (a deposit of hit areas, each with its own health on the ZDO).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public GameObject m_areaRoot;
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;
    private readonly Dictionary<string, float> m_localHealth = new Dictionary<string, float>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public float GetHealth()
    {
        return m_health;
    }

    private Transform AreaRoot()
    {
        return m_areaRoot != null ? m_areaRoot.transform : transform;
    }

    // The index of the area child that holds this collider, or -1.
    public int GetAreaIndex(Collider area)
    {
        if (area == null)
        {
            return -1;
        }
        Transform root = AreaRoot();
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (area.transform == child || area.transform.IsChildOf(child))
            {
                return i;
            }
        }
        return -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        int index = GetAreaIndex(hit.m_hitCollider);
        if (index < 0)
        {
            return;
        }
        // The hit is applied on the spot through RPC_Hit, which drops it unless this peer owns the
        // object or has no valid view; the game instead sends a Hit RPC to the owner, so a hit
        // made on a non-owner still counts there.
        RPC_Hit(ZDOMan.GetSessionID(), hit, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        Transform root = AreaRoot();
        if (hitAreaIndex < 0 || hitAreaIndex >= root.childCount)
        {
            return;
        }
        GameObject area = root.GetChild(hitAreaIndex).gameObject;
        if (!area.activeSelf || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        string key = "Health" + hitAreaIndex.ToString();
        float health = GetAreaHealth(key) - hit.m_damage.m_pickaxe;
        SetAreaHealth(key, health);
        if (health > 0f)
        {
            return;
        }
        DropTable.Spawn(m_dropItems.GetDropList(), area.transform.position);
        area.SetActive(false);
        for (int i = 0; i < root.childCount; i++)
        {
            if (root.GetChild(i).gameObject.activeSelf)
            {
                return;
            }
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    private float GetAreaHealth(string key)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(key, m_health);
        }
        return m_localHealth.TryGetValue(key, out float health) ? health : m_health;
    }

    private void SetAreaHealth(string key, float health)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(key, health);
        }
        m_localHealth[key] = health;
    }
}

// Stand-in for the game's own assembly: MineRock5 (a deposit whose child areas each have health on the ZDO).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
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

    // The index of the area child that holds this collider, or -1.
    public int GetAreaIndex(Collider area)
    {
        if (area == null)
        {
            return -1;
        }
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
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
        // The hit goes straight to RPC_Damage, which drops it unless this peer owns the object or
        // has no valid view; the game instead sends the damage RPC to the owner, so a hit made on
        // a non-owner still counts there.
        RPC_Damage(ZDOMan.GetSessionID(), hit, index);
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        DamageArea(hitAreaIndex, hit);
    }

    // True when the area took damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= transform.childCount)
        {
            return false;
        }
        GameObject area = transform.GetChild(hitAreaIndex).gameObject;
        if (!area.activeSelf || hit.m_toolTier < m_minToolTier)
        {
            return false;
        }
        float damage = hit.m_damage.m_pickaxe;
        if (damage <= 0f)
        {
            return false;
        }
        string key = "Health" + hitAreaIndex.ToString();
        float health = GetAreaHealth(key) - damage;
        SetAreaHealth(key, health);
        if (health <= 0f)
        {
            DropTable.Spawn(m_dropItems.GetDropList(), area.transform.position);
            area.SetActive(false);
            bool anyLeft = false;
            for (int i = 0; i < transform.childCount; i++)
            {
                anyLeft |= transform.GetChild(i).gameObject.activeSelf;
            }
            if (!anyLeft)
            {
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }
        return true;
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

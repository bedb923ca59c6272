// Stand-in for the game's own assembly: Destructible (health on the ZDO; destroyed at zero, leaving its drops).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;

    private ZNetView m_nview;
    private bool m_firstFrame = true;
    private bool m_destroyed;
    private float m_healthLocal;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_healthLocal = m_health;
    }

    private void Start()
    {
        m_firstFrame = false;
    }

    private float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        }
        return m_healthLocal;
    }

    private void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
        m_healthLocal = health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_destroyed)
        {
            return;
        }
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        if (hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        // Damage is taken raw, with no resistances; the game's version first applies the object's
        // damage modifiers and plays hit and destroy effects.
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f)
        {
            Destroy();
        }
    }

    private void Destroy()
    {
        m_destroyed = true;
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null)
        {
            drops.OnDestroyed();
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
}

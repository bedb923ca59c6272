// Stand-in for the game's own assembly: WearNTear (a piece's health, kept on its ZDO; at zero the piece breaks).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble
    }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public HitData.DamageModifiers m_damages;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public Action m_onDestroyed;
    public Action m_onDamaged;

    private ZNetView m_nview;
    private Piece m_piece;
    private float m_healthLocal;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_healthLocal = m_health;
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

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The handler is called directly here; the game sends the hit as a network call through
        // the view.
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        if (GetHealth() <= 0f)
        {
            return;
        }
        HitData.DamageTypes damage = hit.m_damage;
        damage.ApplyModifiers(m_damages);
        // No hit effect is played here; the game plays m_hitEffect on a hit.
        ApplyDamage(damage.GetTotalDamage());
    }

    // Negative damage heals, up to the full health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        float health = GetHealth();
        if (health <= 0f)
        {
            return false;
        }
        health = Mathf.Min(health - damage, m_health);
        SetHealth(health);
        if (damage > 0f && m_onDamaged != null)
        {
            m_onDamaged();
        }
        if (health <= 0f)
        {
            Destroy();
        }
        return true;
    }

    public bool Repair()
    {
        if (GetHealth() >= m_health)
        {
            return false;
        }
        SetHealth(m_health);
        return true;
    }

    /// <summary>
    /// No destroyed effect or fragments are made here, unlike the game's WearNTear.
    /// </summary>
    private void Destroy()
    {
        if (m_piece != null)
        {
            m_piece.DropResources();
        }
        if (m_onDestroyed != null)
        {
            m_onDestroyed();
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

// Stand-in for the game's own assembly: Aoe (an area that damages what is inside it).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public bool m_useAttackSettings = true;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitProps = true;
    public bool m_hitCharacters = true;
    public float m_attackForce;
    public int m_toolTier;
    public string m_statusEffect = "";
    public float m_ttl = 4f;
    public EffectList m_hitEffects = new EffectList();

    public Character m_owner;
    public HitData m_hitData;
    public ItemDrop.ItemData m_itemData;
    public ItemDrop.ItemData m_ammo;
    private readonly List<GameObject> m_hitList = new List<GameObject>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_itemData = item;
        m_ammo = ammo;
        if (hitData != null && m_useAttackSettings)
        {
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_statusEffect = hitData.m_statusEffect;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldHit(Collider collider)
    {
        GameObject hitObject = Projectile.FindHitObject(collider);
        if (hitObject == null || m_hitList.Contains(hitObject))
        {
            return false;
        }
        Character character = hitObject.GetComponent<Character>();
        if (character != null)
        {
            if (!m_hitCharacters)
            {
                return false;
            }
            if (character == m_owner)
            {
                return m_hitOwner;
            }
            if (m_owner != null)
            {
                bool enemy = BaseAI.IsEnemy(m_owner, character);
                return enemy ? m_hitEnemy : m_hitFriendly;
            }
            return true;
        }
        return m_hitProps;
    }

    // Deals the area's damage to what the collider belongs to; true if something was hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        if (!ShouldHit(collider))
        {
            return false;
        }
        GameObject hitObject = Projectile.FindHitObject(collider);
        m_hitList.Add(hitObject);
        IDestructible destructible = hitObject.GetComponent<IDestructible>();
        if (destructible == null)
        {
            return false;
        }
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        hit.m_point = hitPoint;
        hit.m_dir = (hitPoint - transform.position).normalized;
        hit.m_pushForce = m_attackForce;
        hit.m_dodgeable = m_dodgeable;
        hit.m_blockable = m_blockable;
        hit.m_toolTier = (short)m_toolTier;
        hit.m_statusEffect = m_statusEffect;
        hit.m_hitCollider = collider;
        hit.SetAttacker(m_owner);
        // This OnHit plays no m_hitEffects at the hit point, whereas the game's Aoe creates them
        // there on each hit.
        destructible.Damage(hit);
        return true;
    }
}

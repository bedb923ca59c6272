// Stand-in for the game's own assembly: Projectile (a thrown or shot object that hits what it meets).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_aoeSkipWearNTear;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_hitFriendly;
    public bool m_hitOwner;
    public bool m_noDamageFriendly;
    public float m_ttl = 4f;
    public float m_gravity;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();

    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public bool m_didHit;

    /// <summary>
    /// The hitNoise argument is dropped in this stub; the game keeps it and uses it to alert
    /// creatures near the hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_statusEffect = hitData.m_statusEffect;
        }
    }

    public Vector3 GetVelocity()
    {
        return m_vel;
    }

    // A projectile has a body: its step is cast as a ball of this radius.
    private const float RayRadius = 0.2f;

    // Each frame it flies by its velocity, gravity pulling it down, and hits the first collider on its step that is
    // not its owner's; it is gone after the hit or when its time to live runs out.
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 step = m_vel * dt;
        RaycastHit[] hits = Physics.SphereCastAll(transform.position, RayRadius, step, step.magnitude,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            if (m_owner == null || !hit.collider.transform.IsChildOf(m_owner.transform))
            {
                transform.position += step.normalized * hit.distance;
                OnHit(hit.collider, transform.position, false, hit.normal);
                break;
            }
        }
        if (!m_didHit)
        {
            transform.position += step;
        }
        m_ttl -= dt;
        if (m_didHit || m_ttl <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // The thing a collider belongs to: the object with a damageable part, else the collider's own object.
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }
        IDestructible destructible = collider.gameObject.GetComponentInParent<IDestructible>();
        if (destructible != null && destructible is Component component)
        {
            return component.gameObject;
        }
        return collider.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidTarget(IDestructible destr)
    {
        Character character = destr as Character;
        if (character == null)
        {
            return destr != null;
        }
        if (character == m_owner)
        {
            return m_hitOwner;
        }
        if (m_owner != null && !m_hitFriendly && !BaseAI.IsEnemy(m_owner, character))
        {
            return false;
        }
        return true;
    }

    // Deals the projectile's damage to what the collider belongs to.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit)
        {
            return;
        }
        GameObject hitObject = FindHitObject(collider);
        IDestructible destructible = hitObject != null ? hitObject.GetComponent<IDestructible>() : null;
        if (destructible != null && IsValidTarget(destructible))
        {
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_pushForce = m_attackForce;
            hit.m_backstabBonus = m_backstabBonus;
            hit.m_statusEffect = m_statusEffect;
            hit.m_dodgeable = m_dodgeable;
            hit.m_blockable = m_blockable;
            hit.m_hitCollider = collider;
            hit.SetAttacker(m_owner);
            destructible.Damage(hit);
        }
        if (m_aoe > 0f)
        {
            DoAOE(hitPoint, ref m_didHit);
        }
        SpawnOnHit(hitObject, collider, normal);
        // No hit effects are created in this stub; the game plays m_hitEffects at the hit point.
        m_didHit = true;
    }

    /// <summary>
    /// An empty body: nothing but the struck object takes damage here, unlike the game's
    /// projectile, which also damages what lies within m_aoe of the hit point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        // m_randomSpawnOnHit is ignored in this stub, whereas the game can also pick the spawned
        // object from that list.
        if (m_spawnOnHit != null && UnityEngine.Random.value <= m_spawnOnHitChance)
        {
            for (int i = 0; i < m_spawnCount; i++)
            {
                GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnHit, transform.position, transform.rotation);
                IProjectile projectile = spawned.GetComponent<IProjectile>();
                if (projectile != null)
                {
                    projectile.Setup(m_owner, m_vel, -1f, m_originalHitData, m_weapon, m_ammo);
                }
            }
        }
    }
}

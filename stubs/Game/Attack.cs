// Stand-in for the game's own assembly: Attack (one weapon attack: its animation, costs, range and what it spawns).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public bool m_attackHealthLowBlockUse = true;
    public float m_attackHealthReturnHit;
    public float m_attackAdrenaline = 1f;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public float m_reloadStaminaDrain;
    public float m_reloadEitrDrain;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_recoilPushback;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public string m_attackOriginJoint = "";
    public bool m_multiHit = true;
    public bool m_hitTerrain = true;
    public bool m_hitThroughWalls;
    public bool m_hitFriendly;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    private bool m_done;

    public Attack Clone()
    {
        Attack clone = (Attack)MemberwiseClone();
        clone.m_done = false;
        return clone;
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    // Starts the attack if the character can pay its costs; nothing is animated, so the hit is dealt
    // when OnAttackTrigger is called.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f))
        {
            return false;
        }
        float eitr = GetAttackEitr();
        if (eitr > 0f && !character.HaveEitr(eitr + 0.1f))
        {
            return false;
        }
        float health = GetAttackHealth();
        if (health > 0f && character.GetHealth() <= health)
        {
            return false;
        }
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        if (health > 0f)
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = health;
            character.ApplyDamage(hit, false, false);
        }
        m_done = false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f)
        {
            return 0f;
        }
        float use = m_attackStamina;
        if (m_character != null)
        {
            m_character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref use);
        }
        return use;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr()
    {
        return m_attackEitr;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth()
    {
        float health = m_attackHealth;
        if (m_character != null && m_attackHealthPercentage > 0f)
        {
            health += m_character.GetHealth() * m_attackHealthPercentage / 100f;
        }
        return health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                break;
            default:
                DoMeleeAttack();
                break;
        }
        m_done = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
    }

    public bool IsDone()
    {
        return m_done;
    }

    public void Stop()
    {
        m_done = true;
    }
}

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
    /// <summary>
    /// Nothing in this class plays any of these effect lists, while the game creates them at the
    /// start, trigger, burst and hit of an attack.
    /// </summary>
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    private bool m_triggered;
    private bool m_done;
    private float m_startTime;

    public Attack Clone()
    {
        Attack clone = (Attack)MemberwiseClone();
        clone.m_done = false;
        clone.m_triggered = false;
        return clone;
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    // Seconds from the start of an attack to its hit (the animation event in the game) and to the end of its
    // animation.
    public const float TriggerDelay = 0.3f;
    public const float AnimationLength = 0.6f;

    // Starts the attack if the character can pay its costs; nothing is animated, so the hit is dealt
    // when OnAttackTrigger is called (Update calls it on the character TriggerDelay seconds after the start).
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
        // Neither this method nor the trigger looks for or spends ammo, so projectile attacks fire
        // with none. The game refuses a bow attack without ammo and takes each shot from the
        // inventory.
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        if (health > 0f)
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = health;
            character.ApplyDamage(hit, false, false);
        }
        m_done = false;
        m_triggered = false;
        m_startTime = Time.time;
        return true;
    }

    // One frame of the attack, called by its character: the animation event comes once, when its time is
    // reached, and the attack is over once its animation has run, whatever the event did.
    public void Update()
    {
        float time = Time.time - m_startTime;
        if (!m_triggered && time >= TriggerDelay)
        {
            m_triggered = true;
            m_character.OnAttackTrigger();
        }
        if (time >= AnimationLength)
        {
            m_done = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f)
        {
            return 0f;
        }
        // No skill discount is taken here. The game first lowers the cost by up to a third with
        // the weapon skill, then lets status effects change it.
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
        if (m_done)
        {
            return;
        }
        switch (m_attackType)
        {
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                FireProjectile();
                break;
            case AttackType.None:
                break;
            default:
                DoMeleeAttack();
                break;
        }
        if (m_spawnOnTrigger != null && m_character != null)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
            IProjectile projectile = spawned.GetComponent<IProjectile>();
            if (projectile != null)
            {
                projectile.Setup(m_character, m_character.transform.forward, -1f, CreateHitData(), m_weapon, null);
            }
        }
    }

    // The hit this attack deals: the weapon's damage times the multiplier, from the attacker.
    private HitData CreateHitData()
    {
        HitData hit = new HitData();
        if (m_weapon != null)
        {
            hit.m_damage = m_weapon.GetDamage();
            hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
            hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
            hit.m_blockable = m_weapon.m_shared.m_blockable;
            hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
            hit.m_skill = m_weapon.m_shared.m_skillType;
        }
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        if (m_character != null)
        {
            hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.Undefined;
            m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        }
        return hit;
    }

    // Hits every living character within reach: in front (within the attack angle) for melee, all
    // around for an area attack. There are no colliders to sweep, so distance decides.
    private int HitCharactersInReach(bool allAround)
    {
        if (m_character == null)
        {
            return 0;
        }
        Vector3 origin = m_character.transform.position;
        Vector3 forward = m_character.transform.forward;
        int hits = 0;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (target == null || target == m_character || target.IsDead())
            {
                continue;
            }
            if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, target) && !(target.IsPlayer() && m_character.IsPlayer()))
            {
                continue;
            }
            Vector3 to = target.transform.position - origin;
            to.y = 0f;
            float reach = m_attackRange + 0.5f;
            if (to.magnitude > reach)
            {
                continue;
            }
            if (!allAround && to.sqrMagnitude > 0.0001f && Vector3.Angle(forward, to) > m_attackAngle / 2f)
            {
                continue;
            }
            HitData hit = CreateHitData();
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = to.sqrMagnitude > 0.0001f ? to.normalized : forward;
            target.Damage(hit);
            hits++;
            if (!m_multiHit)
            {
                break;
            }
        }
        if (hits > 0 && m_weapon != null)
        {
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
        }
        return hits;
    }

    private void FireProjectile()
    {
        if (m_attackProjectile == null || m_character == null)
        {
            return;
        }
        Vector3 origin = m_character.GetEyePoint();
        Vector3 dir = m_character.GetLookDir();
        // Every projectile leaves exactly along the look direction, and this loop reads neither
        // m_projectileAccuracy nor m_projectileBursts. The game scatters shots within the accuracy
        // angle and fires them in bursts.
        for (int i = 0; i < Math.Max(1, m_projectiles); i++)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
            IProjectile projectile = spawned.GetComponent<IProjectile>();
            if (projectile != null)
            {
                projectile.Setup(m_character, dir * m_projectileVel, -1f, CreateHitData(), m_weapon, null);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        HitCharactersInReach(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        HitCharactersInReach(true);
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

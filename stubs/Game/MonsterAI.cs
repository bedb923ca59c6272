// Stand-in for the game's own assembly: MonsterAI (the brain of a monster that hunts, follows and can be tamed).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_maxChaseDistance;
    public bool m_attackPlayerObjects = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_sleeping;

    public GameObject m_follow;
    private float m_lastAttackTime = -1000f;

    /// <summary>
    /// The flee settings and m_maxChaseDistance are not acted on here, while the game flees and
    /// gives up chases by them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_character == null || m_character.IsDead())
        {
            return true;
        }
        UpdateSleep(dt);
        if (m_sleeping)
        {
            return true;
        }
        UpdateTarget(dt);
        if (m_targetCreature != null)
        {
            // Closes in on the target and swings when it is within the weapon's reach.
            Humanoid humanoid = m_character as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            float interval = weapon != null ? weapon.m_shared.m_aiAttackInterval : 2f;
            if (MoveTo(dt, m_targetCreature.transform.position, range, true) && humanoid != null && !humanoid.InAttack()
                && Time.time - m_lastAttackTime >= interval)
            {
                Vector3 to = m_targetCreature.transform.position - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.0001f)
                {
                    transform.rotation = Quaternion.LookRotation(to);
                }
                if (humanoid.StartAttack(m_targetCreature, false))
                {
                    m_lastAttackTime = Time.time;
                }
            }
        }
        else if (m_follow != null)
        {
            Follow(m_follow, dt);
        }
        return true;
    }

    /// <summary>
    /// Empty here, so m_sleeping changes only when set directly; the game wakes a sleeping monster
    /// on noise, damage or a target in range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSleep(float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(float dt)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature)))
        {
            m_targetCreature = null;
        }
        // Without a target it looks for the closest enemy in view, and is alerted by the one it finds.
        if (m_targetCreature == null)
        {
            m_targetCreature = FindEnemy();
            if (m_targetCreature != null)
            {
                SetAlerted(true);
            }
        }
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public void MakeTame()
    {
        if (m_character != null)
        {
            m_character.SetTamed(true);
        }
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }
}

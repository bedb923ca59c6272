// Stand-in for the game's own assembly: BaseAI (a creature's brain: who it hates, where it goes).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_randomMoveRange = 4f;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public EffectList m_alertedEffects = new EffectList();

    public Character m_character;
    public ZNetView m_nview;
    public Vector3 m_spawnPoint;
    public Vector3 m_patrolPoint;
    public bool m_patrol;
    public bool m_alerted;
    public StaticTarget m_targetStatic;
    public Character m_targetCreature;
    protected Vector3 m_moveTarget;
    protected bool m_moving;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    // Two characters are enemies when their factions are, unless one is tamed and the other a player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.m_faction;
        Character.Faction fb = b.m_faction;
        bool aTamed = a.IsTamed();
        bool bTamed = b.IsTamed();
        if (aTamed || bTamed)
        {
            if (aTamed && bTamed)
            {
                return false;
            }
            Character tame = aTamed ? a : b;
            Character other = aTamed ? b : a;
            if (other.IsPlayer() || other.m_faction == Character.Faction.Players)
            {
                return false;
            }
            return IsEnemy(other.m_faction, Character.Faction.Players);
        }
        if (a.IsPlayer() && b.IsPlayer())
        {
            Player pa = (Player)a;
            Player pb = (Player)b;
            return pa.IsPVPEnabled() && pb.IsPVPEnabled();
        }
        return IsEnemy(fa, fb);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsEnemy(Character.Faction a, Character.Faction b)
    {
        if (a == b)
        {
            return false;
        }
        if (a == Character.Faction.AnimalsVeg || b == Character.Faction.AnimalsVeg)
        {
            return false;
        }
        // Here Dverger are never anyone's enemy. In the game they turn on players once provoked.
        if (a == Character.Faction.Dverger || b == Character.Faction.Dverger)
        {
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEnemy(Character other)
    {
        return IsEnemy(m_character, other);
    }

    public static Character FindClosestEnemy(Character me, Vector3 point, float maxDistance)
    {
        Character best = null;
        float bestDistance = maxDistance;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead() || !IsEnemy(me, character))
            {
                continue;
            }
            float distance = Vector3.Distance(character.transform.position, point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = character;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        // This picks the nearest living enemy within m_viewRange, even through walls or from
        // behind. The game's AI must also see or hear a target before it counts as found.
        return m_character != null ? FindClosestEnemy(m_character, transform.position, m_viewRange) : null;
    }

    public virtual bool UpdateAI(float dt)
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null)
        {
            SetAlerted(true);
        }
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void Alert()
    {
        SetAlerted(true);
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    // The brain thinks once a physics step, as in the game.
    public virtual void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        UpdateAI(Time.fixedDeltaTime);
    }

    // Steps straight towards the point at walk or run speed (no physics, no path finding); true once within dist.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        m_moveTarget = point;
        Vector3 to = point - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        if (distance <= dist)
        {
            m_moving = false;
            return true;
        }
        m_moving = true;
        float speed = m_character != null ? (run ? m_character.m_runSpeed : m_character.m_walkSpeed) : 2f;
        float step = Mathf.Min(speed * dt, distance - dist);
        Vector3 dir = to / distance;
        transform.position += dir * step;
        transform.rotation = Quaternion.LookRotation(dir);
        if (m_character != null)
        {
            m_character.m_moveDir = dir;
        }
        return distance - step <= dist;
    }

    public void StopMoving()
    {
        m_moving = false;
        if (m_character != null)
        {
            m_character.m_moveDir = Vector3.zero;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        if (go != null)
        {
            // This always walks. The game's Follow runs to catch up when the target is far away.
            MoveTo(dt, go.transform.position, 3f, false);
        }
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        m_patrolPoint = m_spawnPoint;
    }
}

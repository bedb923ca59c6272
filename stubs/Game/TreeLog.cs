// Stand-in for the game's own assembly: TreeLog (a felled log: chop damage lowers its health on the ZDO; at zero it leaves its drops).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    private ZNetView m_nview;
    private float m_healthLocal;
    private bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_healthLocal = m_health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_destroyed || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        // Too low a tool tier fails silently here; the game shows the attacker a too-hard message.
        if (hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f)
        {
            return;
        }
        // Only chop damage counts here; the game applies damage modifiers to the whole hit.
        float health = GetHealth() - hit.m_damage.m_chop;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
        m_healthLocal = health;
        if (health > 0f)
        {
            return;
        }
        m_destroyed = true;
        DropTable.Spawn(m_dropWhenDestroyed.GetDropList(), transform.position);
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    private float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        }
        return m_healthLocal;
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// The Blister Tick's fuse: close to its target it bursts, damaging every non-player, untamed creature
/// within the blast radius with the vanilla blob's blast damage for the nest's stage, and then dies.
///
/// <para>Gated on targeting rather than on distance alone, so a Tick only bursts near what it is
/// actually after.</para>
/// </summary>
public class SvermBlisterTickBehaviour : MonoBehaviour
{
    private Character m_character;
    private MonsterAI m_ai;
    private ZNetView m_nview;

    /// <summary>Set before the burst, so it only ever happens once.</summary>
    private bool m_bursting;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_ai = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();

        // Not Update: checked twice a second, after a one-second delay.
        InvokeRepeating(nameof(TickCheck), 1f, 0.5f);
    }

    private void TickCheck()
    {
        if (m_bursting) return;
        if (m_character == null || m_character.IsDead()) return;

        // The owner's check: doing it everywhere would detonate it once per connected client.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_ai == null) return;

        Character target = m_ai.GetTargetCreature();
        if (target == null || target.IsDead()) return;
        if (Vector3.Distance(transform.position, target.transform.position) > SvermConfig.TickBurstRange) return;

        Burst();
    }

    private void Burst()
    {
        m_bursting = true;

        Vector3 at = transform.position + Vector3.up * 0.3f;
        GameObject vfx = SvermBlisterTick.BlastVfx();
        if (vfx != null) Object.Instantiate(vfx, at, Quaternion.identity);

        // The blast grows with the nest: the stage is read here, at the burst, off the nest the
        // Tick is bound to. Unbound reads as stage one.
        int stage = 1;
        RaisedThrall bound = GetComponent<RaisedThrall>();
        Vector3? anchor = bound != null ? bound.Anchor : null;
        if (anchor.HasValue)
        {
            SvermHiveBehaviour hive = SvermHive.NearestNest(anchor.Value, 2f);
            if (hive != null) stage = SvermHiveStage.Of(hive.transform);
        }
        HitData.DamageTypes blast = SvermBlisterTick.BlastFor(stage);

        float radius = SvermBlisterTick.BlastRadius;
        HashSet<Character> struck = new HashSet<Character>();
        foreach (Collider hit in Physics.OverlapSphere(at, radius))
        {
            if (hit == null) continue;
            Character target = hit.GetComponentInParent<Character>();
            if (target == null || target == m_character) continue;
            if (target.IsDead() || target.IsPlayer()) continue;
            if (target.IsTamed()) continue;             // tamed creatures are spared
            if (!struck.Add(target)) continue;

            HitData blastHit = new HitData();
            blastHit.m_damage = blast;
            blastHit.m_point = target.GetCenterPoint();
            blastHit.m_dir = (target.transform.position - at).normalized;
            blastHit.SetAttacker(m_character);
            target.Damage(blastHit);
        }

        // A bound Tick dies through its thrall; without one its health is simply zeroed.
        RaisedThrall thrall = GetComponent<RaisedThrall>();
        if (thrall != null) thrall.Kill();
        else m_character.SetHealth(0f);
    }
}

using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Worker-specific behaviour layered on top of the vanilla AI:
    //  * Each Eitrsverm discovers its own nest (the bound anchor, or the nearest within
    //    AdoptRange), hard-leashes to a ring around it, and repairs nearby damaged player
    //    structures.
    public class SvermWorkerBehaviour : MonoBehaviour
    {
        public SvermWorker.Job Trade = SvermWorker.Job.Hauler;
        private const string TradeKey = "RacesOfValheim_SvermTrade";
        private const float AdoptRange = 40f;
        private const float WorkerHardLeash = 60f;

        private static readonly FieldInfo SpawnPointField =
            AccessTools.Field(typeof(BaseAI), "m_spawnPoint");

        private Character m_character;
        private MonsterAI m_ai;
        private ZNetView m_nview;
        private BoneServantAI m_servant;

        private float m_nextHomeCheck;
        private float m_nextRepair;

        public bool Dead => m_character == null || m_character.IsDead();

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_ai = GetComponent<MonsterAI>();
            m_nview = GetComponent<ZNetView>();
            m_servant = GetComponent<BoneServantAI>();

            if (m_nview != null && m_nview.IsValid())
            {
                int stored = m_nview.GetZDO().GetInt(TradeKey, -1);
                if (stored >= 0)
                {
                    Trade = (SvermWorker.Job)stored;
                }
            }

            SvermWorker.Track(this);
        }

        private void Update()
        {
            if (Dead)
            {
                return;
            }

            if (m_nview != null && m_nview.IsValid())
            {
                SyncTrade();
            }

            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            if (Time.time >= m_nextHomeCheck)
            {
                m_nextHomeCheck = Time.time + 2f;
                KeepHome();
            }

            if (Time.time >= m_nextRepair)
            {
                m_nextRepair = Time.time + SvermConfig.WorkerRepairInterval;
                RepairRound();
            }
        }

        // Keeps the trade stored on the worker's ZDO so it survives reloads and ownership changes.
        private void SyncTrade()
        {
            ZDO zdo = m_nview.GetZDO();
            int stored = zdo.GetInt(TradeKey, -1);
            if (m_nview.IsOwner())
            {
                if (stored != (int)Trade)
                {
                    zdo.Set(TradeKey, (int)Trade);
                }
            }
            else if (stored >= 0)
            {
                Trade = (SvermWorker.Job)stored;
            }
        }

        // Binds to the nearest nest if the worker does not have one, sets the home distance
        // and radius bonus from the nest's ring (SvermBrood.RingRadius), then leashes to it.
        private void KeepHome()
        {
            if (m_ai != null && m_ai.GetFollowTarget() != null)
            {
                m_ai.SetFollowTarget(null);
            }

            if (m_servant == null)
            {
                return;
            }

            Vector3? anchor = m_servant.Anchor;
            SvermHiveBehaviour hive = anchor.HasValue
                ? SvermHive.NearestNest(anchor.Value, 1f)
                : SvermHive.NearestNest(transform.position, AdoptRange);
            if (hive == null)
            {
                return;
            }

            if (!anchor.HasValue)
            {
                m_servant.Bind(hive.transform.position);
            }
            float radius = SvermBrood.RingRadius(hive);
            m_servant.m_homeDistance = radius;
            m_servant.m_radiusBonus = radius;

            Leash(hive.transform.position);
        }

        private void Leash(Vector3 home)
        {
            if (m_ai == null)
            {
                return;
            }

            // Pin the AI's spawn point to the nest so its wandering stays around home.
            if (SpawnPointField != null)
            {
                SpawnPointField.SetValue(m_ai, home);
            }

            float dist = Vector3.Distance(transform.position, home);
            Character target = m_ai.GetTargetCreature();
            // Targets beyond the alert radius around home are dropped, as are all targets
            // once the worker itself has strayed past it.
            bool outOfYard = target != null && Vector3.Distance(target.transform.position, home) > SvermConfig.TroopAlertRange;
            if (dist > SvermConfig.TroopAlertRange || outOfYard)
            {
                // MonsterAI has no target setters, so reach the protected fields directly.
                Traverse ai = Traverse.Create(m_ai);
                ai.Field("m_targetCreature").SetValue(null);
                ai.Field("m_targetStatic").SetValue(null);
            }

            // Hard backstop: if leashing still lost track of it, just put it home.
            if (dist > WorkerHardLeash)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 3f;
                transform.position = home + new Vector3(offset.x, 0.5f, offset.y);
                Rigidbody body = GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.linearVelocity = Vector3.zero;
                }
            }
        }

        private void RepairRound()
        {
            Collider[] hits = Physics.OverlapSphere(transform.position, SvermConfig.WorkerRepairRange);
            foreach (Collider col in hits)
            {
                if (col == null)
                {
                    continue;
                }

                WearNTear wnt = col.GetComponentInParent<WearNTear>();
                if (wnt == null)
                {
                    continue;
                }

                Piece piece = wnt.GetComponent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer())
                {
                    continue;
                }

                if (wnt.Repair())
                {
                    return;
                }
            }
        }
    }
}

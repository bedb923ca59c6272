/*
 * Builds, spawns and tracks the Sverm's worker creatures. Register clones the Seeker prefab once,
 * then rescales it, cuts its health, strips its drops, turns off fire avoidance and fear, sets its
 * alert and chase range, and adds the worker and servant behaviours. Spawn instantiates that
 * prefab by name next to an anchor while the trade is under its cap, binds it to the anchor's
 * position and records it in the shared live list. Count, HasRoom and Readout all read that same
 * list.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RacesOfValheim
{
    // The Sverm's hive workers: a scaled Seeker clone that serves a hive.
    public static class SvermWorker
    {
        public const string PrefabName = "SvermSeekerWorker";
        private const string SourcePrefab = "Seeker";
        /// <summary>
        /// Set only after the clone succeeds, so a run with no Seeker leaves the way open for a
        /// later Register call to try again.
        /// </summary>
        private static bool registered;

        public static void Register()
        {
            if (registered)
            {
                return;
            }

            GameObject seeker = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(SourcePrefab);
            if (seeker == null)
            {
                Jotunn.Logger.LogWarning($"[Sverm] No '{SourcePrefab}' to build the worker from; no workers.");
                return;
            }

            GameObject worker = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, seeker);
            if (worker == null)
            {
                return;
            }

            // Latched before the prefab is tuned and added, so a second call never asks for
            // another clone under the same name.
            registered = true;

            // Sizing lives in the transform, scaled off the Seeker's own.
            worker.transform.localScale = seeker.transform.localScale * SvermConfig.WorkerScale;

            Character character = worker.GetComponent<Character>();
            if (character != null)
            {
                // A fraction of the Seeker's own health: for example, 100 health with a fraction
                // of 0.5 gives the worker 50.
                character.m_health = character.m_health * SvermConfig.WorkerHealthFraction;
                character.m_name = "$rov_creature_sverm_worker_name";
            }

            // The Seeker's own drop table goes.
            CharacterDrop drops = worker.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                Object.DestroyImmediate(drops);
            }

            // Workers neither avoid nor fear fire.
            BaseAI brain = worker.GetComponent<BaseAI>();
            if (brain != null)
            {
                brain.m_avoidFire = false;
                brain.m_afraidOfFire = false;
            }

            MonsterAI ai = worker.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_alertRange = SvermConfig.TroopAlertRange;
                // Chase distance matches alert range, so a worker drops a chase at the same
                // distance it first notices a target.
                ai.m_maxChaseDistance = SvermConfig.TroopAlertRange;
            }

            worker.AddComponent<SvermWorkerBehaviour>();

            BoneServantAI bone = worker.AddComponent<BoneServantAI>();
            bone.m_family = ButlerFamily.Forge;
            bone.m_fightsBack = true;

            Jotunn.Managers.PrefabManager.Instance.AddPrefab(worker);
            Jotunn.Logger.LogInfo($"[Sverm] Registered '{PrefabName}' at {SvermConfig.WorkerScale:P0} of a {SourcePrefab}.");
        }

        // The live headcount for one trade.
        public static int Count(Job job)
        {
            return CountLive(job);
        }

        // Counted off the registry itself, after dropping dead or destroyed
        // entries.
        private static int CountLive(Job job)
        {
            // Prunes destroyed objects (Unity's null) and dead workers from the list itself, so
            // HasRoom and Spawn count only living workers; Readout skips such entries without
            // removing them.
            live.RemoveAll(w => w == null || w.Dead);
            int count = 0;
            foreach (SvermWorkerBehaviour worker in live)
            {
                if (worker.Trade == job)
                {
                    count++;
                }
            }

            return count;
        }

        // The population this hive may crew, for one trade.
        public static int Cap(Job job)
        {
            // Any trade other than Farmer falls to the Haulers cap.
            return job == Job.Farmer ? SvermConfigManagement.Farmers : SvermConfigManagement.Haulers;
        }

        // Room on the named trade's own cap.
        public static bool HasRoom(Job job)
        {
            // Strict less-than: with a cap of 3, two live farmers leave room for one more, and
            // after that 3 < 3 is false.
            return CountLive(job) < Cap(job);
        }

        // Adds a worker to the registry once.
        internal static void Track(SvermWorkerBehaviour worker)
        {
            if (worker != null && !live.Contains(worker))
            {
                live.Add(worker);
            }
        }

        // Spawns one worker of the given trade at the anchor, if the trade has
        // room, and binds it to the anchor's position.
        public static void Spawn(Job job, Transform anchor)
        {
            if (anchor == null || !HasRoom(job))
            {
                return;
            }

            // Looked up by the name Register gave the clone; with no scene or no such prefab,
            // nothing spawns.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                return;
            }

            SvermHiveBehaviour hive = anchor.GetComponent<SvermHiveBehaviour>();
            // With no hive on the anchor, the worker appears half a unit above the anchor.
            Vector3 spot = hive != null ? SvermBrood.SpawnSpot(hive, 0.5f) : anchor.position + Vector3.up * 0.5f;

            GameObject body = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            if (body == null)
            {
                return;
            }

            BoneServantAI bone = body.GetComponent<BoneServantAI>();
            if (bone != null)
            {
                // Bound to a position, not to the anchor transform; Readout later matches workers
                // to a nest by that same position.
                bone.Bind(anchor.position);
            }
            else
            {
                Character character = body.GetComponent<Character>();
                if (character != null)
                {
                    // Without a BoneServantAI the worker is only tamed and has no nest binding, so
                    // Readout never lists it.
                    character.SetTamed(true);
                }
            }

            // Reuses the behaviour the prefab already carries from Register and adds one only if
            // it is missing. Trade is set before Track so the counts see the right trade.
            SvermWorkerBehaviour worker = body.GetComponent<SvermWorkerBehaviour>() ?? body.AddComponent<SvermWorkerBehaviour>();
            worker.Trade = job;
            Track(worker);
        }

        // A Sverm worker, whatever its registry standing.
        public static bool IsWorker(Character character)
        {
            // Checks only for the component, so workers that were never tracked or were pruned
            // from the list still count.
            return character != null && character.GetComponent<SvermWorkerBehaviour>() != null;
        }

        // The crew bound to this nest, one status line each.
        public static string Readout(Vector3 nest)
        {
            StringBuilder lines = new StringBuilder();

            foreach (SvermWorkerBehaviour worker in live)
            {
                if (worker == null || worker.Dead)
                {
                    continue;
                }

                BoneServantAI bone = worker.GetComponent<BoneServantAI>();
                if (bone == null || !bone.IsBoundTo(nest))
                {
                    continue;
                }

                string status = bone.Status;
                // A servant with no status shows as "Waiting.", one line per bound worker.
                lines.Append("Worker: ").Append(string.IsNullOrEmpty(status) ? "Waiting." : status).Append('\n');
            }

            return lines.ToString();
        }

        /// <summary>
        /// One static list shared by every hive; only CountLive removes entries from it.
        /// </summary>
        static readonly List<SvermWorkerBehaviour> live = new List<SvermWorkerBehaviour>();

        public enum Job
        {
            Farmer,
            Hauler
        }
    }
}

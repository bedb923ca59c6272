using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Extensions;
using Jotunn.Managers;

namespace RacesOfValheim
{
    /// <summary>
    /// The butler's behaviour.
    ///
    /// Every planning interval the servant looks at the stations of its family and the sealed
    /// chests around its anchor and picks one job: save output about to spoil (kitchen only),
    /// collect output, fetch fuel, or fetch an ingredient. Anything carried is delivered before
    /// new work is taken: to the station it was fetched for, to a chest with room, to any
    /// station that wants it, or dropped at home.
    ///
    /// Moving uses vanilla's BaseAI.MoveTo, reflected.
    /// </summary>
    public class BoneServantAI : MonoBehaviour
    {
        // ---- ZDO keys ----
        public const string KeyAnchor = "RoV_butlerAnchor";
        public const string KeyOrphanAt = "RoV_butlerOrphanAt";
        public const string KeyLoad = "RoV_butlerLoad";
        public const string KeySource = "RoV_butlerSource";
        public const string KeyTarget = "RoV_butlerTarget";
        public const string KeyStatus = "RoV_butlerStatus";
        // Which chest fed a station - the collected output goes back there.
        public const string KeyFedBy = "RoV_butlerFedBy";

        // ---- what tunes it ----
        const float PlanInterval = 1.5f;
        const float ArriveDistance = 2.5f;
        const float CollectRadius = 3.5f;      // how close a dropped product has to be
        const float JobTimeout = 25f;          // give up on a target that cannot be reached
        const float PenaltySeconds = 180f;     // a station set aside after an unreachable job
        const float ShortPenaltySeconds = 20f; // a momentary failure, a brief breather only
        const float FleeSeconds = 6f;          // after a hit
        const float WitherSeconds = 30f;       // the bond cannot outlive the bench long
        const float HomeCheckRange = 25f;      // only judge the bench when this close to it
        const float SpoilPanicSeconds = 12f;   // output closer than this to spoiling is rescued first
        const float WaitToMetres = 0.25f;      // how far one idle second pulls the nearest-first ordering

        const int PayloadCap = 120;

        // Which family of stations this servant serves.
        public ButlerFamily m_family;
        // A servant that fights back hands itself to vanilla MonsterAI while enemies are near.
        public bool m_fightsBack;
        const float FightRange = 12f;
        const float FightScanInterval = 1f;  // one probe a second is enough to start it
        const float FightLinger = 5f;        // keep it after the last sighting, so it does not thrash
        float m_nextFightScan;
        float m_fightUntil;

        // Added to the configured work radius around the anchor.
        public float m_radiusBonus;

        ZNetView m_nview;
        Character m_character;
        MonsterAI m_ai;

        readonly List<Load> m_payload = new List<Load>();
        readonly object[] m_moveArgs = new object[4];

        // How close to the anchor counts as home.
        public float m_homeDistance = 2.5f;

        readonly Dictionary<ZDOID, float> m_penalties = new Dictionary<ZDOID, float>();
        readonly Dictionary<ZDOID, float> m_idleSince = new Dictionary<ZDOID, float>();
        readonly List<ButlerStation> m_stations = new List<ButlerStation>();
        readonly List<Container> m_chests = new List<Container>();

        float m_scannedAt = -99f;
        float m_nextPlan;
        float m_jobDeadline;
        float m_fleeUntil;
        Job m_job;
        // Whether this client owned the servant when last ticked.
        bool m_wasOwner;

        string m_status = "";

        static readonly MethodInfo MoveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        // Piece.s_allPieces is private.
        static readonly FieldInfo AllPiecesField = AccessTools.Field(typeof(Piece), "s_allPieces");
        static readonly MethodInfo ContainerSaveMethod = AccessTools.Method(typeof(Container), "Save");

        // ------------------------------------------------------------------ lifecycle

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
            m_ai = GetComponent<MonsterAI>();

            ReadPayload();
        }

        void OnDestroy()
        {
            // A dead servant's basket cannot be entered again: its owner drops it somewhere.
            if (m_wasOwner && m_character != null && m_character.IsDead())
            {
                DropPayload();
            }
        }

        // ------------------------------------------------------------------ binding

        /// <summary>The bond is the anchor stored on the zdo. No anchor, no work.</summary>
        public void Bind(Vector3 anchor)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            m_nview.GetZDO().Set(KeyAnchor, anchor);

            if (m_ai != null)
            {
                m_ai.MakeTame();
            }

            if (m_character != null)
            {
                m_character.SetTamed(true);
            }
        }

        public Vector3? Anchor
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid())
                {
                    return null;
                }

                Vector3 a = m_nview.GetZDO().GetVec3(KeyAnchor, Vector3.zero);
                return a == Vector3.zero ? (Vector3?)null : a;
            }
        }

        public bool IsBoundTo(Vector3 anchor)
        {
            Vector3? a = Anchor;
            return a != null && Vector3.SqrMagnitude(a.Value - anchor) < WaitToMetres;
        }

        // ------------------------------------------------------------------ status

        /// <summary>
        /// What the servant is doing, as text. Kept on the zdo so that a client that does not
        /// own the servant can read it too.
        /// </summary>
        public string Status
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid())
                {
                    return m_status;
                }

                return m_nview.GetZDO().GetString(KeyStatus, m_status);
            }
        }

        void SetStatus(string text)
        {
            if (text == m_status)
            {
                return;
            }

            m_status = text;

            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            {
                m_nview.GetZDO().Set(KeyStatus, text);
            }
        }

        /// <summary>
        /// A hit drives the servant home for a few seconds and drops its job. A servant that
        /// fights back does not run.
        /// </summary>
        public void NoteDamage()
        {
            if (m_fightsBack)
            {
                return;
            }

            m_fleeUntil = Time.time + FleeSeconds;
            m_job = null;
        }

        // ------------------------------------------------------------------ fighting

        /// <summary>
        /// For a servant that fights back: true while it has a live target or an enemy was seen
        /// nearby within the last few seconds. Then the work is dropped and vanilla MonsterAI
        /// runs the fight.
        /// </summary>
        public bool HandsToVanilla()
        {
            if (!m_fightsBack || m_ai == null || m_character == null || m_character.IsDead())
            {
                return false;
            }

            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return false;
            }

            Character target = m_ai.GetTargetCreature();
            if (target != null && !target.IsDead())
            {
                m_fightUntil = Time.time + FightLinger;
            }
            else if (Time.time >= m_nextFightScan)
            {
                m_nextFightScan = Time.time + FightScanInterval;
                if (BaseAI.FindClosestEnemy(m_character, transform.position, FightRange) != null)
                {
                    m_fightUntil = Time.time + FightLinger;
                }
            }

            if (Time.time >= m_fightUntil)
            {
                return false;
            }

            // Nothing of the work interrupts a fight.
            m_job = null;
            m_nextPlan = 0f;
            SetStatus("Fighting.");
            return true;
        }

        public bool Tick(float dt)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                m_wasOwner = false;
                return false;
            }

            // A client that becomes the owner starts from the payload last written.
            if (!m_wasOwner)
            {
                m_wasOwner = true;
                ReadPayload();
            }

            if (m_character == null || m_character.IsDead())
            {
                return false;
            }

            // The bond dies with the bench.
            if (TickWither())
            {
                return true;
            }

            if (Time.time < m_fleeUntil)
            {
                SetStatus("Driven off.");
                GoHome(dt);
                return true;
            }

            if (Time.time >= m_nextPlan)
            {
                m_nextPlan = Time.time + PlanInterval;
                Plan();
            }

            Execute(dt);
            return true;
        }

        /// <summary>
        /// A bench that is gone takes its bond too. The check is only made when the servant is
        /// close to its anchor; once the station has been missing for long enough the servant
        /// dies.
        /// </summary>
        /// <returns>True once it has destroyed itself.</returns>
        bool TickWither()
        {
            Vector3? a = Anchor;
            if (a == null || ZNet.instance == null)
            {
                return false;
            }

            long orphaned = m_nview.GetZDO().GetLong(KeyOrphanAt, 0L);

            if (orphaned == 0L)
            {
                // Too far away to judge whether the bench still stands.
                if (Vector3.SqrMagnitude(transform.position - a.Value) > HomeCheckRange * HomeCheckRange)
                {
                    return false;
                }

                if (RaisedThrall.StationStandsAt(a.Value))
                {
                    return false;
                }

                m_nview.GetZDO().Set(KeyOrphanAt, ZNet.instance.GetTime().Ticks);
                return false;
            }

            if (RaisedThrall.StationStandsAt(a.Value))
            {
                // The station has come back within the window.
                m_nview.GetZDO().Set(KeyOrphanAt, 0L);
                return false;
            }

            if ((ZNet.instance.GetTime() - new DateTime(orphaned)).TotalSeconds < WitherSeconds)
            {
                return false;
            }

            HitData hit = new HitData();
            hit.m_damage.m_damage = 1e10f;
            hit.m_hitType = HitData.HitType.Undefined;
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
            return true;
        }

        // ------------------------------------------------------------------ planning

        void Plan()
        {
            Vector3? anchor = Anchor;
            if (anchor == null)
            {
                m_job = null;
                return;
            }

            Scan(anchor.Value);
            ExpirePenalties();

            // Something in hand takes priority.
            if (m_payload.Count > 0)
            {
                Job delivery = PlanDelivery(anchor.Value);
                if (m_job == null || m_job.Kind != delivery.Kind || m_job.Target != delivery.Target)
                {
                    m_jobDeadline = Time.time + JobTimeout;
                }

                m_job = delivery;
                return;
            }

            // A kitchen butler whose output is about to spoil saves it first.
            Job job =
                (m_family == ButlerFamily.Kitchen ? PlanRescue() : null) ??
                PlanCollect() ??
                PlanFuel() ??
                PlanLoad();

            if (job != null)
            {
                if (m_job == null || m_job.Kind != job.Kind || m_job.Target != job.Target)
                {
                    m_jobDeadline = Time.time + JobTimeout;
                }
            }

            m_job = job;
        }

        void Scan(Vector3 anchor)
        {
            if (Time.time - m_scannedAt < 0.75f)
            {
                return;
            }

            m_scannedAt = Time.time;
            m_stations.Clear();
            m_chests.Clear();

            List<Piece> all = AllPiecesField?.GetValue(null) as List<Piece>;
            if (all == null)
            {
                return;
            }

            // The work area is a sphere around the anchor.
            float radius = ButlerConfig.WorkRadius.Value + m_radiusBonus;
            float r2 = radius * radius;

            for (int i = 0; i < all.Count; i++)
            {
                Piece piece = all[i];
                if (piece == null || Vector3.SqrMagnitude(piece.transform.position - anchor) > r2)
                {
                    continue;
                }

                ButlerStation station = ButlerStation.From(piece.gameObject);
                if (station != null)
                {
                    if (station.Family == m_family)
                    {
                        m_stations.Add(station);
                    }

                    continue;
                }

                Container container = piece.GetComponent<Container>();
                if (container != null && IsSealed(container))
                {
                    m_chests.Add(container);
                }
            }
        }

        /// <summary>
        /// A chest is a stockpile for the butler when it holds the sigil item.
        /// </summary>
        static bool IsSealed(Container container)
        {
            if (container == null || container.IsInUse())
            {
                return false;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            string sigil = SigilSharedName();
            if (string.IsNullOrEmpty(sigil))
            {
                return false;
            }

            return inventory.CountItems(sigil, -1, true) > 0;
        }

        static string s_sigilShared;
        static string s_sigilFor;

        static string SigilSharedName()
        {
            string prefab = ButlerConfig.SigilItem.Value;
            if (s_sigilFor == prefab)
            {
                return s_sigilShared;
            }

            s_sigilFor = prefab;
            s_sigilShared = null;

            GameObject gameObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;

            // CountItems looks items up by their shared name.
            if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
            {
                s_sigilShared = item.m_itemData.m_shared.m_name;
            }
            else
            {
                Jotunn.Logger.LogWarning(
                    "[Butler] No item '" + prefab + "' to use as the sigil; no chest can be marked " +
                    "until that name is right.");
            }

            return s_sigilShared;
        }

        // ------------------------------------------------------------------ jobs to pick

        /// <summary>
        /// The station whose output is closest to spoiling, if any is within the panic window.
        /// </summary>
        Job PlanRescue()
        {
            ButlerStation hurt = null;
            float hurtLeft = SpoilPanicSeconds;

            foreach (ButlerStation station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || !station.HasOutput)
                {
                    continue;
                }

                float left = station.SecondsToSpoil;
                if (left >= hurtLeft)
                {
                    continue;
                }

                hurtLeft = left;
                hurt = station;
            }

            if (hurt == null)
            {
                return null;
            }

            return new Job
            {
                Kind = "collect",
                Target = hurt.Id,
                Point = hurt.Position,
                Hurry = true,
                Label = "Saving the food",
            };
        }

        Job PlanCollect()
        {
            ButlerStation best = null;
            float bestCost = float.MaxValue;

            foreach (ButlerStation station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id))
                {
                    continue;
                }

                bool ready = station.HasOutput || HasDropsNear(station.Position);
                if (!ready)
                {
                    continue;
                }

                float cost = Vector3.Distance(transform.position, station.Position);
                if (cost >= bestCost)
                {
                    continue;
                }

                bestCost = cost;
                best = station;
            }

            if (best == null)
            {
                return null;
            }

            return new Job
            {
                Kind = "collect",
                Target = best.Id,
                Point = best.Position,
                Label = "Collecting",
            };
        }

        Job PlanLoad()
        {
            ButlerStation bestStation = null;
            string bestMaterial = null;
            Container bestChest = null;
            float bestCost = float.MaxValue;

            foreach (ButlerStation station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || !station.Operable || station.FreeSlots <= 0)
                {
                    continue;
                }

                Container chest;
                string material = FindMaterialFor(station, out chest);
                if (material == null)
                {
                    // Nothing in the stockpiles fits this station, so it is not waiting on us.
                    m_idleSince.Remove(station.Id);
                    continue;
                }

                // Joint cost: me -> chest -> station, as two straight lines, less a bonus for
                // how long the station has been waiting.
                float idle = NoteIdle(station.Id);
                float cost =
                    Vector3.Distance(transform.position, chest.transform.position) +
                    Vector3.Distance(chest.transform.position, station.Position) -
                    idle * WaitToMetres;

                if (cost >= bestCost)
                {
                    continue;
                }

                bestCost = cost;
                bestStation = station;
                bestMaterial = material;
                bestChest = chest;
            }

            if (bestStation == null)
            {
                return null;
            }

            return new Job
            {
                Kind = "load",
                Target = ZdoOf(bestChest),
                Point = bestChest.transform.position,
                Label = "Fetching " + bestMaterial,
            };
        }

        /// <summary>
        /// The cheapest trip that brings a station its fuel.
        /// </summary>
        Job PlanFuel()
        {
            Container bestChest = null;
            string bestPrefab = null;
            float bestCost = float.MaxValue;

            foreach (ButlerStation station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || !station.Operable || station.FuelWanted <= 0)
                {
                    continue;
                }

                string fuel = station.FuelPrefab;
                if (string.IsNullOrEmpty(fuel))
                {
                    continue;
                }

                Container chest = FindChestWith(fuel);
                if (chest == null)
                {
                    continue;
                }

                // The same joint cost the ingredient hunt uses.
                float cost =
                    Vector3.Distance(transform.position, chest.transform.position) +
                    Vector3.Distance(chest.transform.position, station.Position);

                if (cost >= bestCost)
                {
                    continue;
                }

                bestCost = cost;
                bestChest = chest;
                bestPrefab = fuel;
            }

            if (bestChest == null)
            {
                return null;
            }

            return new Job
            {
                Kind = "fuel",
                Target = ZdoOf(bestChest),
                Point = bestChest.transform.position,
                Label = "Fetching " + bestPrefab,
            };
        }

        /// <summary>
        /// What it is carrying has to go somewhere that wants it: the station it was fetched
        /// for, a chest with room, any station that accepts it, or the ground at home.
        /// </summary>
        Job PlanDelivery(Vector3 anchor)
        {
            ZDOID target = m_nview.GetZDO().GetZDOID(KeyTarget);
            if (target != ZDOID.None)
            {
                ButlerStation station = StationById(target);
                if (station != null && station.Alive && station.Operable && AcceptsAnything(station))
                {
                    return new Job
                    {
                        Kind = "deposit_station",
                        Target = target,
                        Point = station.Position,
                        Label = "Loading " + Describe(),
                    };
                }

                // The station is gone, or no longer wants what is carried.
                m_nview.GetZDO().Set(KeyTarget, ZDOID.None);
            }

            Container chest = ChestForProduct();
            if (chest != null)
            {
                return new Job
                {
                    Kind = "deposit",
                    Target = ZdoOf(chest),
                    Point = chest.transform.position,
                    Label = "Storing " + Describe(),
                };
            }

            // No chest has room: any station that accepts it.
            ButlerStation wants = StationWanting();
            if (wants != null)
            {
                return new Job
                {
                    Kind = "deposit_station",
                    Target = wants.Id,
                    Point = wants.Position,
                    Label = "Loading " + Describe(),
                };
            }

            // Nothing will take it, so it is dropped at home rather than carried forever.
            return new Job
            {
                Kind = "drop",
                Target = ZDOID.None,
                Point = anchor,
                Label = "Nowhere to put " + Describe(),
            };
        }

        /// <summary>The nearest station that would take what is carried.</summary>
        ButlerStation StationWanting()
        {
            ButlerStation best = null;
            float bestDistance = float.MaxValue;

            foreach (ButlerStation station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || !station.Operable || !AcceptsAnything(station))
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, station.Position);
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = station;
            }

            return best;
        }

        // ------------------------------------------------------------------ execution

        void Execute(float dt)
        {
            if (m_job == null)
            {
                SetStatus(m_stations.Count == 0 ? "Nothing to serve." : "Nothing to do.");
                GoHome(dt);
                return;
            }

            SetStatus(m_job.Label);
            if (!MoveToPoint(dt, m_job.Point, ArriveDistance, m_job.Hurry))
            {
                if (Time.time > m_jobDeadline)
                {
                    Penalise(m_job.Target);
                    Jotunn.Logger.LogInfo("[Butler] Could not reach " + m_job.Kind + " target; setting it aside for a few minutes.");
                    m_job = null;
                    m_nextPlan = 0f;
                }

                return;
            }

            // Arrived. A helper that achieves nothing sets its target aside briefly.
            bool finished;
            switch (m_job.Kind)
            {
                case "load":
                    finished = DoLoad(); break;
                case "fuel":
                    finished = DoFuel(); break;
                case "collect":
                    finished = DoCollect(); break;
                case "deposit_station":
                    finished = DoDepositStation(); break;
                case "deposit":
                    finished = DoDeposit(); break;
                case "drop":
                    DropPayload(); finished = true; break;
                default:
                    finished = true; break;
            }

            if (!finished)
            {
                PenaliseShort(m_job.Target);
            }

            m_job = null;
            m_nextPlan = 0f;
        }

        /// <summary>
        /// Takes from the chest the first ingredient some station will accept, as many as
        /// that station has free slots for.
        /// </summary>
        bool DoLoad()
        {
            Container chest = ContainerById(m_job.Target);
            if (chest == null)
            {
                return false;
            }

            ButlerStation forStation = null;
            string material = null;

            foreach (ButlerStation station in m_stations)
            {
                if (!station.Alive || !station.Operable || station.FreeSlots <= 0 || IsPenalised(station.Id))
                {
                    continue;
                }

                string accepted = FirstAccepted(station, chest);
                if (accepted != null)
                {
                    forStation = station;
                    material = accepted;
                    break;
                }
            }

            if (forStation == null || material == null)
            {
                return false;
            }

            int taken = TakeFrom(chest, material, forStation.FreeSlots);
            if (taken <= 0)
            {
                return false;
            }

            AddToPayload(material, taken);
            m_nview.GetZDO().Set(KeySource, ZdoOf(chest));
            m_nview.GetZDO().Set(KeyTarget, forStation.Id);
            WritePayload();
            return true;
        }

        /// <summary>Takes from the chest the fuel the first hungry station wants.</summary>
        bool DoFuel()
        {
            Container chest = ContainerById(m_job.Target);
            if (chest == null)
            {
                return false;
            }

            foreach (ButlerStation station in m_stations)
            {
                if (!station.Alive || !station.Operable || IsPenalised(station.Id))
                {
                    continue;
                }

                int wanted = station.FuelWanted;
                string fuel = station.FuelPrefab;
                if (wanted <= 0 || string.IsNullOrEmpty(fuel))
                {
                    continue;
                }

                int taken = TakeFrom(chest, fuel, wanted);
                if (taken <= 0)
                {
                    continue;
                }

                AddToPayload(fuel, taken);
                m_nview.GetZDO().Set(KeySource, ZdoOf(chest));
                m_nview.GetZDO().Set(KeyTarget, station.Id);
                WritePayload();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pulls the station's output onto the ground and sweeps it up. The product is routed
        /// back to the chest that fed the station.
        /// </summary>
        bool DoCollect()
        {
            ButlerStation station = StationById(m_job.Target);
            if (station == null || !station.Alive)
            {
                return false;
            }

            bool pulled = false;
            for (int i = 0; i < station.OutputPulls && station.HasOutput; i++)
            {
                station.PullOutput(transform.position);
                pulled = true;
            }

            int before = PayloadCount();
            SweepDrops(station.Position);
            bool picked = PayloadCount() > before;
            if (picked)
            {
                ZDOID fedBy = station.Nview.GetZDO().GetZDOID(KeyFedBy);
                m_nview.GetZDO().Set(KeySource, fedBy);
                m_nview.GetZDO().Set(KeyTarget, ZDOID.None);
                WritePayload();
            }

            return picked | pulled;
        }

        /// <summary>
        /// Puts what the station accepts into it, then fuel up to what it wants. The station
        /// remembers which chest fed it.
        /// </summary>
        bool DoDepositStation()
        {
            ButlerStation station = StationById(m_job.Target);
            if (station == null || !station.Alive || !station.Operable)
            {
                return false;
            }

            bool delivered = false;
            for (int i = m_payload.Count - 1; i >= 0; i--)
            {
                Load load = m_payload[i];
                while (load.Count > 0 && station.FreeSlots > 0 && station.Accepts(load.Name))
                {
                    station.Add(load.Name);
                    load.Count--;
                    delivered = true;
                }

                if (load.Count > 0 && load.Name == station.FuelPrefab)
                {
                    int wanted = station.FuelWanted;
                    while (load.Count > 0 && wanted > 0)
                    {
                        station.AddFuel();
                        load.Count--;
                        wanted--;
                        delivered = true;
                    }
                }

                if (load.Count <= 0)
                {
                    m_payload.RemoveAt(i);
                }
            }

            if (delivered)
            {
                m_idleSince.Remove(station.Id);
                ZDOID source = m_nview.GetZDO().GetZDOID(KeySource);
                if (source != ZDOID.None && station.Nview.IsValid())
                {
                    if (!station.Nview.IsOwner())
                    {
                        station.Nview.ClaimOwnership();
                    }

                    station.Nview.GetZDO().Set(KeyFedBy, source);
                }
            }

            if (m_payload.Count == 0)
            {
                m_nview.GetZDO().Set(KeyTarget, ZDOID.None);
            }

            WritePayload();
            return delivered;
        }

        /// <summary>
        /// Stores what fits into the chest. A chest that could not take everything is set
        /// aside so the rest goes elsewhere.
        /// </summary>
        bool DoDeposit()
        {
            Container chest = ContainerById(m_job.Target);
            if (chest == null)
            {
                return false;
            }

            ZNetView nview = chest.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            Inventory inventory = chest.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            bool stored = false;
            for (int i = m_payload.Count - 1; i >= 0; i--)
            {
                Load load = m_payload[i];
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(load.Name) : null;
                if (prefab == null)
                {
                    continue;
                }

                while (load.Count > 0 && inventory.CanAddItem(prefab, 1) && inventory.AddItem(prefab, 1))
                {
                    load.Count--;
                    stored = true;
                }

                if (load.Count <= 0)
                {
                    m_payload.RemoveAt(i);
                }
            }

            if (stored && ContainerSaveMethod != null)
            {
                ContainerSaveMethod.Invoke(chest, null);
            }

            WritePayload();

            if (m_payload.Count > 0)
            {
                Penalise(m_job.Target);
            }

            return stored;
        }

        /// <summary>True once within the distance of the point.</summary>
        bool MoveToPoint(float dt, Vector3 point, float distance, bool run)
        {
            if (m_ai == null || MoveToMethod == null)
            {
                return true;
            }

            m_moveArgs[0] = dt;
            m_moveArgs[1] = point;
            m_moveArgs[2] = distance;
            m_moveArgs[3] = run;
            return (bool)MoveToMethod.Invoke(m_ai, m_moveArgs);
        }

        void GoHome(float dt)
        {
            Vector3? anchor = Anchor;
            if (anchor == null)
            {
                if (m_ai != null)
                {
                    m_ai.StopMoving();
                }

                return;
            }

            MoveToPoint(dt, anchor.Value, m_homeDistance, false);
        }

        static int s_itemMask = -1;

        static int ItemMask()
        {
            if (s_itemMask >= 0)
            {
                return s_itemMask;
            }

            int mask = LayerMask.GetMask("item");
            s_itemMask = mask != 0 ? mask : -1;
            return s_itemMask;
        }

        bool HasDropsNear(Vector3 point)
        {
            foreach (Collider col in Physics.OverlapSphere(point, CollectRadius, ItemMask()))
            {
                if (col == null)
                {
                    continue;
                }

                ItemDrop drop = col.GetComponentInParent<ItemDrop>();
                if (drop != null && drop.m_itemData != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks up every item lying within the collect radius, up to the payload cap.
        /// </summary>
        void SweepDrops(Vector3 point)
        {
            foreach (Collider col in Physics.OverlapSphere(point, CollectRadius, ItemMask()))
            {
                if (col == null)
                {
                    continue;
                }

                if (PayloadCount() >= PayloadCap)
                {
                    return;
                }

                ItemDrop drop = col.GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                {
                    continue;
                }

                ZNetView nview = drop.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }

                string prefab = drop.m_itemData.m_dropPrefab != null ? drop.m_itemData.m_dropPrefab.name : Utils.GetPrefabName(drop.gameObject);
                if (string.IsNullOrEmpty(prefab))
                {
                    continue;
                }

                AddToPayload(prefab, Mathf.Max(1, drop.m_itemData.m_stack));

                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
            }
        }

        // ------------------------------------------------------------------ payload

        /// <summary>
        /// Drops everything carried at the servant's feet, in stacks of the item's maximum size.
        /// </summary>
        public void DropPayload()
        {
            if (m_payload.Count == 0)
            {
                return;
            }

            if (ObjectDB.instance == null)
            {
                m_payload.Clear();
                return;
            }

            Vector3 at = transform.position + Vector3.up * 0.4f;

            foreach (Load load in m_payload)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(load.Name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null)
                {
                    continue;
                }

                int remaining = load.Count;
                int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);

                while (remaining > 0)
                {
                    int take = Mathf.Min(remaining, stack);

                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    ItemDrop.DropItem(data, take, at + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);

                    remaining -= take;
                }
            }

            m_payload.Clear();
            WritePayload();
        }

        int TakeFrom(Container chest, string prefabName, int want)
        {
            if (chest == null || want <= 0)
            {
                return 0;
            }

            // The sigil itself is never taken.
            if (prefabName == ButlerConfig.SigilItem.Value)
            {
                return 0;
            }

            ZNetView nview = chest.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return 0;
            }

            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            Inventory inventory = chest.GetInventory();
            if (inventory == null)
            {
                return 0;
            }

            // Collected first, so the inventory is not changed while it is being walked.
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != prefabName)
                {
                    continue;
                }

                all.Add(item);
            }

            int taken = 0;
            foreach (ItemDrop.ItemData item in all)
            {
                if (taken >= want)
                {
                    break;
                }

                int grabbed = Mathf.Min(item.m_stack, want - taken);
                if (grabbed <= 0)
                {
                    continue;
                }

                inventory.RemoveItem(item, grabbed);
                taken += grabbed;
            }

            if (taken > 0 && ContainerSaveMethod != null)
            {
                ContainerSaveMethod.Invoke(chest, null);
            }

            return taken;
        }

        /// <summary>
        /// The first stockpile item the station's recipe will take - one trip, one item type.
        /// </summary>
        string FindMaterialFor(ButlerStation station, out Container chest)
        {
            foreach (Container container in m_chests)
            {
                if (container == null || container.IsInUse() || IsPenalised(ZdoOf(container)))
                {
                    continue;
                }

                string material = FirstAccepted(station, container);
                if (material != null)
                {
                    chest = container;
                    return material;
                }
            }

            chest = null;
            return null;
        }

        /// <summary>
        /// The first item in the chest the station accepts, never the sigil nor the station's
        /// own fuel. First match wins.
        /// </summary>
        string FirstAccepted(ButlerStation station, Container chest)
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            if (inventory == null)
            {
                return null;
            }

            string sigil = ButlerConfig.SigilItem.Value;
            string fuel = station.FuelPrefab;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null)
                {
                    continue;
                }

                string prefab = item.m_dropPrefab.name;
                if (prefab == sigil || prefab == fuel)
                {
                    continue;
                }

                if (station.Accepts(prefab))
                {
                    return prefab;
                }
            }

            return null;
        }

        Container FindChestWith(string prefabName)
        {
            foreach (Container container in m_chests)
            {
                if (container == null || container.IsInUse() || IsPenalised(ZdoOf(container)))
                {
                    continue;
                }

                Inventory inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                    {
                        return container;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Where the carried product goes: the remembered source chest if it has room,
        /// otherwise the nearest chest that can take it.
        /// </summary>
        Container ChestForProduct()
        {
            ZDOID preferred = m_nview.GetZDO().GetZDOID(KeySource);
            Container preferredContainer = ContainerById(preferred);
            if (preferredContainer != null && !IsPenalised(preferred) && HasRoomFor(preferredContainer))
            {
                return preferredContainer;
            }

            Container best = null;
            float bestCost = float.MaxValue;

            foreach (Container container in m_chests)
            {
                if (container == null || container.IsInUse() || IsPenalised(ZdoOf(container)) || !HasRoomFor(container))
                {
                    continue;
                }

                float cost = Vector3.Distance(transform.position, container.transform.position);
                if (cost >= bestCost)
                {
                    continue;
                }

                bestCost = cost;
                best = container;
            }

            return best;
        }

        /// <summary>
        /// True when the chest can take at least one of anything carried.
        /// </summary>
        bool HasRoomFor(Container chest)
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            if (inventory == null || ObjectDB.instance == null)
            {
                return false;
            }

            foreach (Load load in m_payload)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(load.Name);
                if (prefab != null && inventory.CanAddItem(prefab, 1))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// What is carried may be either an ingredient the station accepts or the fuel it
        /// still wants.
        /// </summary>
        bool AcceptsAnything(ButlerStation station)
        {
            foreach (Load load in m_payload)
            {
                if (station.Accepts(load.Name))
                {
                    return true;
                }

                if (load.Name == station.FuelPrefab && station.FuelWanted > 0)
                {
                    return true;
                }
            }

            return false;
        }

        void AddToPayload(string name, int count)
        {
            if (string.IsNullOrEmpty(name) || count <= 0)
            {
                return;
            }

            foreach (Load load in m_payload)
            {
                if (load.Name != name)
                {
                    continue;
                }

                load.Count += count;
                WritePayload();
                return;
            }

            m_payload.Add(new Load { Name = name, Count = count });
            WritePayload();
        }

        int PayloadCount()
        {
            int total = 0;
            foreach (Load load in m_payload)
            {
                total += load.Count;
            }

            return total;
        }

        string Describe()
        {
            if (m_payload.Count == 0)
            {
                return "nothing";
            }

            if (m_payload.Count == 1)
            {
                return m_payload[0].Count + "x " + m_payload[0].Name;
            }

            return PayloadCount() + " items";
        }

        void WritePayload()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            foreach (Load load in m_payload)
            {
                if (load.Count <= 0)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                sb.Append(load.Name).Append(':').Append(load.Count);
            }

            // An empty basket is an empty string.
            m_nview.GetZDO().Set(KeyLoad, sb.ToString());
        }

        void ReadPayload()
        {
            m_payload.Clear();

            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            string saved = m_nview.GetZDO().GetString(KeyLoad, "");
            if (string.IsNullOrEmpty(saved))
            {
                return;
            }

            foreach (string entry in saved.Split(';'))
            {
                if (string.IsNullOrEmpty(entry))
                {
                    continue;
                }

                int sep = entry.LastIndexOf(':');
                if (sep <= 0 || !int.TryParse(entry.Substring(sep + 1), out int count) || count <= 0)
                {
                    continue;
                }

                m_payload.Add(new Load { Name = entry.Substring(0, sep), Count = count });
            }
        }

        class Load
        {
            public string Name;
            public int Count;
        }

        // ------------------------------------------------------------------ jobs

        class Job
        {
            public string Kind;
            public ZDOID Target;
            public Vector3 Point;
            public bool Hurry;
            public string Label;
        }

        static ZDOID ZdoOf(Component component)
        {
            ZNetView nview = component != null ? component.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
        }

        Container ContainerById(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Container>() : null;
        }

        ButlerStation StationById(ZDOID id)
        {
            foreach (ButlerStation station in m_stations)
            {
                if (station.Id == id)
                {
                    return station;
                }
            }

            if (id == ZDOID.None || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? ButlerStation.From(go) : null;
        }

        // ------------------------------------------------------------------ penalties

        void Penalise(ZDOID id)
        {
            if (id == ZDOID.None)
            {
                return;
            }

            m_penalties[id] = Time.time + PenaltySeconds;
        }

        void PenaliseShort(ZDOID id)
        {
            if (id == ZDOID.None)
            {
                return;
            }

            // Never SHORTEN an existing longer one.
            float ban;
            float shortBan = Time.time + ShortPenaltySeconds;
            if (m_penalties.TryGetValue(id, out ban) && ban > shortBan)
            {
                return;
            }

            m_penalties[id] = shortBan;
        }

        bool IsPenalised(ZDOID id)
        {
            float ban;
            return m_penalties.TryGetValue(id, out ban) && Time.time < ban;
        }

        void ExpirePenalties()
        {
            if (m_penalties.Count == 0)
            {
                return;
            }

            List<ZDOID> done = null;
            foreach (System.Collections.Generic.KeyValuePair<ZDOID, float> kv in m_penalties)
            {
                if (Time.time < kv.Value)
                {
                    continue;
                }

                if (done == null)
                {
                    done = new List<ZDOID>();
                }

                done.Add(kv.Key);
            }

            if (done == null)
            {
                return;
            }

            foreach (ZDOID id in done)
            {
                m_penalties.Remove(id);
            }
        }

        /// <summary>
        /// How long the station has been waiting for a load, starting the clock on first ask.
        /// </summary>
        float NoteIdle(ZDOID id)
        {
            float since;
            if (!m_idleSince.TryGetValue(id, out since))
            {
                m_idleSince[id] = Time.time;
                return 0f;
            }

            return Time.time - since;
        }
    }
}

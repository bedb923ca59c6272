/*
 * Drives a tamed worker creature that serves the stations around a fixed anchor. On the owning
 * client, Tick re-plans at most every 1.5 seconds: it scans the pieces within the nexus radius,
 * then walks to the chosen job's point and performs the job on arrival. Update runs on every
 * client and only polls the speech counter. Jobs are tried in a fixed priority: finish a harvest,
 * deliver whatever is carried, rescue spoiling output, collect, fuel, load, then repair, farm and
 * sort. The payload and the chests and stations it is bound for are rewritten to the drone's
 * network object after every change. Station claims sit in a static table shared by all drones,
 * and penalties are kept per drone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // The Alfar nexus drone. A tamed worker that serves the natural stations inside the nexus: it keeps
    // them fed and fuelled, takes their product, harvests and replants crops, repairs pieces and mends
    // fellow drones, and sorts the entry chest. Two chests built in the nexus take part:
    //
    //   - The entry chest is where everything that is not wood is fetched from, and where the product
    //     the drone collects is put first.
    //   - The store beside the kilns (Eldividarkista) is where wood is fetched from.
    //
    // A chest that is open or holds the sigil is left alone. When wood a kiln wants is in the wrong chest,
    // or something in the entry chest has nowhere to go, the drone says so over its head.
    //
    // Carrying. Nothing is added to anyone's inventory. What the drone holds is payload data on its own
    // network object (KeyLoad), so it carries a whole station's output, survives a relog, and is tied to
    // its own object. When the drone is killed the payload is dropped where it died.
    //
    // Deposits are sent to the chest's own network object, which is where its contents are kept. Chests
    // are claimed before they are touched and saved after.

    public class AlfarDroneAI : MonoBehaviour
    {
        // All of these live on the drone's own network object, so they reach every client and are saved with the world.
        public const string KeyAnchor   = "RoV_alfarAnchor";
        /// <summary>
        /// Holds the network time in ticks at which the drone, standing within HomeCheckRange of
        /// its anchor, first found no station there. Zero means no count is running.
        /// </summary>
        public const string KeyOrphanAt = "RoV_alfarOrphanAt";
        /// <summary>
        /// WritePayload rewrites this after every change to the payload. ReadPayload reads it in
        /// Awake and whenever this client becomes the owner, so it starts from what was last written.
        /// </summary>
        public const string KeyLoad     = "RoV_alfarLoad";     // "Item:count;Item:count" - what the drone is carrying
        /// <summary>
        /// Set by DoLoad and DoFuel to the chest the goods came from, and by DoCollect to the chest
        /// that had fed the station. PlanDelivery only returns goods here when the target station
        /// has been set aside.
        /// </summary>
        public const string KeySource   = "RoV_alfarSource";   // the chest it took from, to put the rest back
        /// <summary>
        /// Cleared once the payload is fully delivered, and after collecting, sorting or farming. A
        /// value other than None therefore means the current load was fetched for that station.
        /// </summary>
        public const string KeyTarget   = "RoV_alfarTarget";   // the station it is loading
        /// <summary>
        /// SetStatus writes this only when the text changes and only on the owning client.
        /// </summary>
        public const string KeyStatus   = "RoV_alfarStatus";   // what the drone is doing, for the Religion panel
        public const string KeyDest     = "RoV_alfarDest";     // the chest a sorted item is being carried to
        /// <summary>
        /// Each client's Listen compares this with the value it last heard. Any change starts the
        /// speech, whatever its size.
        /// </summary>
        public const string KeySaySeq = "RoV_alfarSaySeq";   // a counter the drone bumps whenever it wants to be heard
        public const string KeySayKey = "RoV_alfarSayKey";   // which of its own stock (ModText) lines to say
        public const string KeySayItem = "RoV_alfarSayItem";  // the prefab name that goes into that line
        public const string KeySayStation = "RoV_alfarSayStation";
        /// <summary>
        /// Unlike the keys above, this one is written on the station's network object, by
        /// DoDepositStation, and read from there by DoCollect.
        /// </summary>
        public const string KeyFedBy = "RoV_alfarFedBy";      // which chest the food being carried came from, so the product can go back there

        /// <summary>
        /// Tick plans at most this often. Execute sets m_nextPlan to zero after every job it
        /// finishes or drops, so the next plan follows at once.
        /// </summary>
        const float PlanInterval = 1.5f;
        /// <summary>
        /// The stopping distance handed to the vanilla MoveTo for every job; reaching it counts as
        /// arriving.
        /// </summary>
        const float ArriveDistance = 2.5f;
        /// <summary>
        /// The radius of the physics sphere used to find and sweep up dropped items around a
        /// station or a harvested crop.
        /// </summary>
        const float CollectRadius = 3.5f;
        /// <summary>
        /// The time a job may spend walking before its target is set aside for PenaltySeconds. Plan
        /// keeps the same deadline while it keeps picking the same kind and target.
        /// </summary>
        const float JobTimeout = 25f;
        /// <summary>
        /// The long penalty: for a target that could not be reached in time, or a chest that could
        /// not take the whole payload.
        /// </summary>
        const float PenaltySeconds = 180f;
        /// <summary>
        /// The short penalty: for a job whose handler ran on arrival but did nothing.
        /// </summary>
        const float ShortPenaltySeconds = 20f;
        /// <summary>
        /// How long a drone that does not fight back walks home after NoteDamage.
        /// </summary>
        const float FleeSeconds = 6f;
        /// <summary>
        /// Seconds without a station at the anchor before TickWither kills the drone.
        /// </summary>
        const float WitherSeconds = 30f;
        const float HomeCheckRange = 25f;        // close enough that the nexus must surely still be standing
        /// <summary>
        /// A station whose output spoils in less than this many seconds becomes a rescue job, which
        /// runs ahead of every other station duty.
        /// </summary>
        const float SpoilPanicSeconds = 12f;
        /// <summary>
        /// Each second a station has waited for material takes 0.25 m off its load cost. For
        /// example, a station that has waited 40 s counts as 10 m nearer.
        /// </summary>
        const float WaitToMetres = 0.25f;
        /// <summary>
        /// SweepDrops checks this limit before each drop it takes, so one last stack can carry the
        /// total past it (110 carried plus a stack of 20 gives 130).
        /// </summary>
        const int PayloadCap = 120;

        public ButlerFamily m_family;
        public bool m_fightsBack;           // set by the play layer for the drones that defend themselves
        public float m_radiusBonus;          // added to the nexus radius
        /// <summary>
        /// The stopping distance GoHome uses around the anchor.
        /// </summary>
        public float m_homeDistance = 2.5f;

        /// <summary>
        /// The radius of the enemy scan. InFightReach also allows twice this distance from the
        /// drone, and this much beyond the nexus radius from the anchor.
        /// </summary>
        const float FightRange = 12f;
        /// <summary>
        /// The enemy scan in HandsToVanilla runs at most once per this many seconds, and only when
        /// there is no live vanilla target.
        /// </summary>
        const float FightScanInterval = 1f;
        /// <summary>
        /// How long the vanilla AI keeps control after an enemy was last seen or targeted.
        /// </summary>
        const float FightLinger = 5f;
        /// <summary>
        /// The time before which HandsToVanilla does not scan for enemies again.
        /// </summary>
        float m_nextFightScan;
        /// <summary>
        /// The time until which HandsToVanilla hands control to the vanilla AI; it is pushed
        /// forward whenever an enemy is seen.
        /// </summary>
        float m_fightUntil;
        /// <summary>
        /// True while the last call handed control away. It makes MakeTame run once, when the fight
        /// ends, rather than on every call.
        /// </summary>
        bool m_fighting;
        /// <summary>
        /// Whether this client owned the drone when last checked.
        /// </summary>
        bool m_wasOwner;

        /// <summary>
        /// Cached in Awake. Each use checks for null, and network writes also check validity and
        /// ownership.
        /// </summary>
        ZNetView m_nview;
        Character m_character;
        MonsterAI m_ai;

        // Every drone in the world.
        public static readonly List<AlfarDroneAI> All = new List<AlfarDroneAI>();

        // The vanilla movement, driven directly so the drone walks where its job is.
        static readonly MethodInfo MoveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo",
            new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        /// <summary>
        /// Reused on every MoveToPoint call, so no new argument array is allocated each tick.
        /// </summary>
        readonly object[] m_moveArgs = new object[4];

        /// <summary>
        /// Scan and StationReport read Piece's private piece list through this field. If the field
        /// is not found, Scan finds no stations, chests or damage.
        /// </summary>
        static readonly FieldInfo AllPiecesField = AccessTools.Field(typeof(Piece), "s_allPieces");
        /// <summary>
        /// Invoked after TakeFrom or DoDeposit changes a chest, so the chest's contents are written
        /// to its network object.
        /// </summary>
        static readonly MethodInfo ContainerSaveMethod = AccessTools.Method(typeof(Container), "Save");

        // The layer dropped items lie on. Resolved once, falling back to everything if the layer is missing.
        static int s_itemMask = -1;

        /// <summary>
        /// The in-memory form of KeyLoad. Every method that changes it calls WritePayload
        /// afterwards.
        /// </summary>
        readonly List<Load> m_payload = new List<Load>();
        /// <summary>
        /// Maps a target's ZDOID to the time until which this drone skips it. Penalties belong to
        /// one drone; other drones still use the target.
        /// </summary>
        readonly Dictionary<ZDOID, float> m_penalties = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Maps a station to the time it was first seen waiting with material available. PlanLoad
        /// removes the entry once nothing can be fetched for it, which restarts the wait.
        /// </summary>
        readonly Dictionary<ZDOID, float> m_idleSince = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Scan clears and rebuilds these lists, along with m_entry and m_wood.
        /// </summary>
        readonly List<ButlerStation> m_stations = new List<ButlerStation>();
        readonly List<Container> m_chests = new List<Container>();
        readonly List<WearNTear> m_damaged = new List<WearNTear>();
        /// <summary>
        /// Null when the chest is absent, open, holds the sigil, or lies outside the radius.
        /// </summary>
        Container m_entry;
        Container m_wood;
        /// <summary>
        /// Starts far in the past, so the first Scan runs at once.
        /// </summary>
        float m_scannedAt = -99f;
        /// <summary>
        /// The last status set locally. Status falls back to it, and SetStatus compares against it
        /// to skip repeated writes.
        /// </summary>
        string m_status = "";

        // Where the drone has just picked a crop, so it can sweep up the drop and replant once it has settled.
        Vector3? m_farmSpot;
        /// <summary>
        /// The picked crop's rotation, reused for the sapling that replaces it.
        /// </summary>
        Quaternion m_farmRot;
        /// <summary>
        /// Set by PlanFarm to the chosen crop's plant entry. It is null for a wild pickable, which
        /// is then not replanted.
        /// </summary>
        PlantInfo m_farmInfo;
        /// <summary>
        /// The time after which Plan turns the waiting farm spot into a farm_finish job.
        /// </summary>
        float m_farmReadyAt;
        /// <summary>
        /// PlanSort sets this and m_sortDest; DoSortFetch consumes them when it reaches the entry
        /// chest.
        /// </summary>
        string m_sortItem;
        ZDOID m_sortDest;
        /// <summary>
        /// The last KeySaySeq value this client has spoken. Awake starts it at the stored value, so
        /// a drone that is loaded again does not repeat an old line.
        /// </summary>
        int m_heardSeq;
        /// <summary>
        /// Limits Listen to once every half second.
        /// </summary>
        float m_nextListen;
        /// <summary>
        /// Limits CheckIdleKiln to once every 30 seconds.
        /// </summary>
        float m_nextKilnCheck;
        /// <summary>
        /// Null means the drone is idle and Execute sends it home. The job is rebuilt by every
        /// Plan.
        /// </summary>
        Job m_job;
        /// <summary>
        /// The time of the next Plan.
        /// </summary>
        float m_nextPlan;
        /// <summary>
        /// The time after which a job that has not arrived sets its target aside.
        /// </summary>
        float m_jobDeadline;
        /// <summary>
        /// The time until which Tick only walks the drone home.
        /// </summary>
        float m_fleeUntil;

        /// <summary>
        /// The sigil's shared name, cached together with the key it was looked up for (s_sigilFor).
        /// Later calls return the cached result, null included, without looking again.
        /// </summary>
        static string s_sigilShared;
        static string s_sigilFor;

        // A claim on a station or chest lasts this long, so one left behind by a drone that stopped
        // renewing it runs out by itself.
        const float ClaimSeconds = 30f;
        /// <summary>
        /// Shared by every drone on this client. The value is the claiming drone and the claim's
        /// expiry time. Plan renews its claim every time it builds a job, which happens well inside
        /// the 30 s.
        /// </summary>
        static readonly Dictionary<ZDOID, KeyValuePair<AlfarDroneAI, float>> s_claims =
            new Dictionary<ZDOID, KeyValuePair<AlfarDroneAI, float>>();

        /// <summary>
        /// Maps a grown crop's prefab name to the sapling that grows it and the item it is planted
        /// from.
        /// </summary>
        static readonly Dictionary<string, PlantInfo> s_plants = new Dictionary<string, PlantInfo>();
        /// <summary>
        /// Set before the prefab loop, so BuildPlants runs only once, even when it finds no crops.
        /// </summary>
        static bool s_plantsBuilt;
        /// <summary>
        /// Every pickable in the scene, refreshed at most every 4 seconds and shared by all drones.
        /// </summary>
        static float s_pickScanAt = -99f;
        static readonly List<Pickable> s_pickables = new List<Pickable>();
        /// <summary>
        /// Pickable's private picked flag, read through reflection by IsPicked.
        /// </summary>
        static readonly FieldInfo PickedField = AccessTools.Field(typeof(Pickable), "m_picked");

        // Wild pickables that refill and may be taken, from the config.
        static string[] s_wild;

        /// <summary>
        /// How often a line saying an item has nowhere to go, or that kiln wood is in the wrong
        /// chest, may repeat for the same item.
        /// </summary>
        const float NowhereRepeatSeconds = 300f;
        /// <summary>
        /// How often the line saying an item stays because a station takes it may repeat for the
        /// same item.
        /// </summary>
        const float KeepRepeatSeconds = 1800f;
        /// <summary>
        /// Both the range of the speech bubble and the farthest the local player may be from the
        /// drone to hear it.
        /// </summary>
        const float SpeechRange = 40f;
        /// <summary>
        /// Maps "key|item" to the time that line may next be said. It is static, so when one drone
        /// says a line, every drone on this client stays quiet about that item.
        /// </summary>
        static readonly Dictionary<string, float> s_nextMention = new Dictionary<string, float>();

        /// <summary>
        /// Matched on exact prefab names. Membership decides which chest a material is fetched
        /// from, and that the sorting pass moves it even when a station takes it.
        /// </summary>
        static readonly HashSet<string> s_woodFamily = new HashSet<string> {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };

        /// <summary>
        /// Runs on every client: it caches the components, registers the drone in All and restores
        /// the carried payload from its network object.
        /// </summary>
        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
            m_ai = GetComponent<MonsterAI>();
            All.Add(this);
            ReadPayload();
            if (m_nview != null && m_nview.IsValid()) m_heardSeq = m_nview.GetZDO().GetInt(KeySaySeq, 0);
        }

        /// <summary>
        /// Unlike Tick, this runs on every client, owner or not, so every nearby player hears the
        /// drone.
        /// </summary>
        void Update()
        {
            if (m_nview != null && m_nview.IsValid())
            {
                bool owner = m_nview.IsOwner();
                if (owner && !m_wasOwner) ReadPayload();
                m_wasOwner = owner;
            }
            if (UnityEngine.Time.time < m_nextListen) return;
            m_nextListen = UnityEngine.Time.time + 0.5f;
            Listen();
        }

        /// <summary>
        /// The payload is dropped only when the drone has died. A drone that is only unloaded keeps
        /// its payload in KeyLoad.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            if (m_wasOwner && m_character != null && m_character.IsDead()) DropPayload();
        }

        /// <summary>
        /// Does nothing when the network object is not valid. The anchor is stored on the drone's
        /// own network object and read back through Anchor.
        /// </summary>
        public void Bind(Vector3 anchor)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            m_nview.GetZDO().Set(KeyAnchor, anchor);
            if (m_ai != null) m_ai.MakeTame();
            if (m_character != null) m_character.SetTamed(true);
        }

        /// <summary>
        /// A stored zero vector reads as no anchor, so a drone bound exactly at the world origin
        /// counts as unbound.
        /// </summary>
        public Vector3? Anchor
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid()) return null;
                Vector3 anchor = m_nview.GetZDO().GetVec3(KeyAnchor, Vector3.zero);
                if (anchor != Vector3.zero) return anchor;
                return null;
            }
        }

        /// <summary>
        /// True when the stored anchor lies within 0.5 m of the given point (squared distance under
        /// 0.25).
        /// </summary>
        public bool IsBoundTo(Vector3 anchor)
        {
            Vector3? own = Anchor;
            return own.HasValue && Vector3.SqrMagnitude(own.Value - anchor) < 0.25f;
        }

        // What the drone is doing, copied onto its own network object, which reaches every client, so the
        // Religion panel can show it wherever it is being looked at.
        public string Status
        {
            get
            {
                // The network value comes first, so clients that do not own the drone show the
                // owner's status.
                if (m_nview == null || !m_nview.IsValid()) return m_status;
                return m_nview.GetZDO().GetString(KeyStatus, m_status);
            }
        }

        /// <summary>
        /// On clients that do not own the drone, only the local copy changes.
        /// </summary>
        void SetStatus(string text)
        {
            if (text == m_status) return; // a ZDO write, and this runs every tick
            m_status = text;
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(KeyStatus, text);
        }

        /// <summary>
        /// A drone that fights back ignores damage here. Any other drone drops its job and, through
        /// Tick, walks home for FleeSeconds.
        /// </summary>
        public void NoteDamage()
        {
            if (m_fightsBack) return;
            m_fleeUntil = UnityEngine.Time.time + FleeSeconds;
            if (m_job != null) Release(m_job.Claim);
            m_job = null;
        }

        // A drone that fights back gives way to vanilla AI for as long as an enemy is close enough to matter.
        public bool HandsToVanilla()
        {
            // Returns true while the vanilla AI should drive the drone this tick. It does so only
            // on the owner, for a live drone that fights back.
            if (!m_fightsBack || m_ai == null || m_character == null || m_character.IsDead()) return false;
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;

            // A vanilla target outside InFightReach is let go through MakeTame and treated as
            // absent for the rest of this call.
            Character target = m_ai.GetTargetCreature();
            if (target != null && !target.IsDead() && !InFightReach(target))
            {
                m_ai.MakeTame();
                target = null;
            }

            // A live target keeps the fight window open. For example, a target held at t = 100
            // keeps control with the vanilla AI until t = 105.
            if (target != null && !target.IsDead())
                m_fightUntil = UnityEngine.Time.time + FightLinger;
            else if (UnityEngine.Time.time >= m_nextFightScan)
            {
                // With no target, an enemy is searched for at most once per FightScanInterval. The
                // distance is checked again against FightRange.
                m_nextFightScan = UnityEngine.Time.time + FightScanInterval;
                Character enemy = BaseAI.FindClosestEnemy(m_character, transform.position, FightRange);
                if (enemy != null && Vector3.Distance(enemy.transform.position, transform.position) <= FightRange)
                    m_fightUntil = UnityEngine.Time.time + FightLinger;
            }

            // Once the window has closed, MakeTame runs only on the call that ends a fight.
            if (UnityEngine.Time.time >= m_fightUntil)
            {
                if (m_fighting)
                {
                    m_fighting = false;
                    m_ai.MakeTame();
                }
                return false;
            }

            // While fighting, the job is dropped and a fresh plan is due as soon as control comes
            // back.
            m_fighting = true;
            if (m_job != null) Release(m_job.Claim);
            m_job = null;
            m_nextPlan = 0f;
            SetStatus("Fighting.");
            return true;
        }

        bool InFightReach(Character enemy)
        {
            Vector3 p = enemy.transform.position;
            if (Vector3.Distance(p, transform.position) > 2f * FightRange) return false;
            var anchor = Anchor;
            float limit = AlfarNexusConfig.NexusRadius.Value + m_radiusBonus + FightRange;
            return !anchor.HasValue || Vector3.Distance(p, anchor.Value) <= limit;
        }

        /// <summary>
        /// Returns false, leaving the creature to other control, when this client does not own the
        /// drone or the drone is dead. Otherwise it returns true. Withering is checked before
        /// fleeing, and fleeing before planning.
        /// </summary>
        public bool Tick(float dt)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
            if (!m_wasOwner) { m_wasOwner = true; ReadPayload(); }
            if (m_character == null || m_character.IsDead()) return false;
            if (TickWither()) return true;

            if (UnityEngine.Time.time < m_fleeUntil)
            {
                SetStatus("Driven off.");
                GoHome(dt);
                return true;
            }

            if (UnityEngine.Time.time >= m_nextPlan)
            {
                m_nextPlan = UnityEngine.Time.time + PlanInterval;
                Plan();
            }
            Execute(dt);
            return true;
        }

        // A drone whose station is gone withers away after a while.
        bool TickWither()
        {
            // Returns true only on the tick that kills the drone. An unbound drone never withers.
            var anchor = Anchor;
            if (!anchor.HasValue || ZNet.instance == null) return false;
            long since = m_nview.GetZDO().GetLong(KeyOrphanAt, 0L);
            if (since == 0)
            {
                // The count starts only while the drone is within HomeCheckRange of its anchor.
                // Once it has started, the drone's distance no longer matters.
                if (Vector3.SqrMagnitude(transform.position - anchor.Value) > HomeCheckRange * HomeCheckRange) return false;
                if (RaisedThrall.StationStandsAt(anchor.Value)) return false;
                m_nview.GetZDO().Set(KeyOrphanAt, ZNet.instance.GetTime().Ticks);
                return false;
            }
            if (RaisedThrall.StationStandsAt(anchor.Value))
            {
                // There is a station on the spot again, so the count starts over.
                m_nview.GetZDO().Set(KeyOrphanAt, 0L);
                return false;
            }
            // The start time is stored as network-time ticks on the drone, so the count carries
            // over a relog or a change of owner.
            var gone = ZNet.instance.GetTime() - new DateTime(since);
            if (gone.TotalSeconds < WitherSeconds) return false;
            // A hit of 1e10 damage, applied through ApplyDamage, kills the drone.
            var hit = new HitData();
            hit.m_damage.m_damage = 1e10f;
            hit.m_hitType = HitData.HitType.Undefined;
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
            return true;
        }

        void Plan()
        {
            // An unbound drone has no job and does nothing else here.
            var anchor = Anchor;
            if (!anchor.HasValue)
            {
                m_job = null;
                return;
            }
            Scan(anchor.Value);
            ExpirePenalties();
            CheckIdleKiln();

            Job job;
            // A harvest in progress comes before everything, even before delivering the payload,
            // so the crop's drop is swept up and the crop is replanted first.
            if (m_farmSpot.HasValue)
            {
                if (UnityEngine.Time.time >= m_farmReadyAt)
                    job = new Job { Kind = "farm_finish", Point = m_farmSpot.Value, Label = "Gathering" };
                else
                    job = new Job { Kind = "wait", Point = transform.position, Label = "Waiting" };
            }
            else if (m_payload.Count > 0)
                job = PlanDelivery(anchor.Value);
            else
                job = PlanWork(anchor.Value);

            // The walking deadline is reset only when the job's kind or target changes, so
            // re-planning the same job every 1.5 s cannot stretch it.
            if (job != null && (m_job == null || m_job.Kind != job.Kind || m_job.Target != job.Target))
                m_jobDeadline = UnityEngine.Time.time + JobTimeout;
            // Every plan builds a new Job, so the old claim is always released first and the new
            // one claimed, which renews the 30 s expiry of a claim that is kept.
            if (m_job != null && m_job != job) Release(m_job.Claim);
            if (job != null) Claim(job.Claim);
            m_job = job;
        }

        Job PlanWork(Vector3 anchor)
        {
            // Station duties come first, in this order: rescue, collect, fuel, load. Repairs,
            // farming and sorting run only when no station needs anything.
            Job job = PlanRescue()
                   ?? PlanCollect()
                   ?? PlanFuel()
                   ?? PlanLoad();
            if (job == null) job = PlanRepair(anchor) ?? PlanFarm(anchor) ?? PlanSort();
            return job;
        }

        // Every piece within the nexus radius of the anchor: the stations, the two chests and the other
        // chests, and anything that needs repairing.
        void Scan(Vector3 anchor)
        {
            // Runs at most once every 0.75 s. Later calls within that time keep the lists from the
            // last scan.
            if (UnityEngine.Time.time - m_scannedAt < 0.75f) return;
            m_scannedAt = UnityEngine.Time.time;
            m_stations.Clear();
            m_chests.Clear();
            m_damaged.Clear();
            m_entry = null;
            m_wood = null;

            // Distances are measured from the anchor, within the nexus radius plus this drone's
            // bonus.
            var pieces = AllPiecesField != null ? AllPiecesField.GetValue(null) as List<Piece> : null;
            if (pieces == null) return;
            float radius = AlfarNexusConfig.NexusRadius.Value + m_radiusBonus;
            float radiusSqr = radius * radius;
            for (int i = 0; i < pieces.Count; i++)
            {
                Piece piece = pieces[i];
                if (piece == null) continue;
                if (Vector3.SqrMagnitude(piece.transform.position - anchor) > radiusSqr) continue;

                // A piece that is a station is taken as a station only, so it is not looked at as
                // a chest or for damage.
                var station = ButlerStation.From(piece.gameObject);
                if (station != null)
                {
                    m_stations.Add(station);
                    continue;
                }

                var container = piece.GetComponent<Container>();
                // A marked-off chest is left out entirely. An open entry chest therefore leaves
                // m_entry null until a later scan finds it closed.
                if (container != null && !IsMarkedOff(container))
                {
                    string name = Utils.GetPrefabName(piece.gameObject);
                    if (name == "AlfarInngangskista") m_entry = container;
                    else if (name == "AlfarEldividarkista") m_wood = container;
                    else m_chests.Add(container);
                }

                // Anything that is not a station and is below 99.9% health is listed for repair,
                // chests included.
                var wnt = piece.GetComponent<WearNTear>();
                if (wnt != null && wnt.GetHealthPercentage() < 0.999f) m_damaged.Add(wnt);
            }
        }

        // A chest that is open, or that holds the sigil, is not used.
        static bool IsMarkedOff(Container container)
        {
            // Open chests and chests without an inventory count as marked off. Sigil items are
            // matched by their shared name, so while that name cannot be resolved, no chest is
            // marked off by a sigil.
            if (container == null || container.IsInUse()) return true;
            var inv = container.GetInventory();
            if (inv == null) return true;
            string sigil = SigilSharedName();
            return !string.IsNullOrEmpty(sigil) && inv.CountItems(sigil, -1, true) > 0;
        }

        static string SigilSharedName()
        {
            string key = "AlfarSigil";
            if (s_sigilFor == key) return s_sigilShared;
            s_sigilFor = key;
            s_sigilShared = null;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                s_sigilShared = drop.m_itemData.m_shared.m_name;
            else
                Jotunn.Logger.LogWarning("[AlfarDrone] No item '" + key + "' to use as the sigil; no chest can be marked until that name is right.");
            return s_sigilShared;
        }

        // A station whose product is about to spoil is emptied first, the soonest to spoil before the rest.
        Job PlanRescue()
        {
            // The limit starts at SpoilPanicSeconds, so only stations below 12 s qualify, and the
            // lowest one wins. For example, stations at 5 s and 9 s give a rescue of the 5 s
            // station, and one at 15 s is ignored.
            ButlerStation best = null;
            float soonest = SpoilPanicSeconds;
            foreach (var station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || ClaimedByOther(station.Id) || !station.HasOutput) continue;
                float spoil = station.SecondsToSpoil;
                if (spoil >= soonest) continue;
                soonest = spoil;
                best = station;
            }
            if (best == null) return null;
            // Hurry makes MoveToPoint run rather than walk.
            return new Job { Kind = "collect", Target = best.Id, Claim = best.Id, Point = ApproachPoint(best), Hurry = true, Label = "Saving the food" };
        }

        /// <summary>
        /// Picks the nearest station that has output, or that has drops lying within CollectRadius
        /// of it.
        /// </summary>
        Job PlanCollect()
        {
            ButlerStation best = null;
            float bestDistance = float.MaxValue;
            foreach (var station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || ClaimedByOther(station.Id)) continue;
                // Drops around a station count as work even when the station itself has no output.
                if (!station.HasOutput && !HasDropsNear(station.Position)) continue;
                float distance = Vector3.Distance(transform.position, station.Position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = station;
            }
            if (best == null) return null;
            return new Job { Kind = "collect", Target = best.Id, Claim = best.Id, Point = ApproachPoint(best), Label = "Collecting" };
        }

        // The cheapest trip to load a station, with a station that has been waiting longer counting as nearer.
        Job PlanLoad()
        {
            // A station qualifies only if it is operable, has free slots, and FindMaterialFor
            // finds something in the entry chest or the wood store.
            ButlerStation best = null;
            string bestItem = null;
            Container bestChest = null;
            float bestCost = float.MaxValue;
            foreach (var station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || ClaimedByOther(station.Id) || !station.Operable || station.FreeSlots <= 0) continue;
                Container chest;
                string item = FindMaterialFor(station, out chest);
                // A station with nothing to fetch loses its idle record, so its waiting time
                // starts from zero next time.
                if (item == null)
                {
                    m_idleSince.Remove(station.Id);
                    continue;
                }
                float idle = NoteIdle(station.Id);
                // Cost is drone to chest plus chest to station, less the waiting bonus. For
                // example, a chest 10 m away, 6 m from a station that has waited 20 s, costs 10 +
                // 6 − 5 = 11.
                float cost = Vector3.Distance(transform.position, chest.transform.position) +
                             Vector3.Distance(chest.transform.position, station.Position) - idle * WaitToMetres;
                if (cost >= bestCost) continue;
                bestCost = cost;
                best = station;
                bestItem = item;
                bestChest = chest;
            }
            if (best == null) return null;
            // The job walks to the chest, so Target is the chest, while the claim is on the
            // station being loaded.
            return new Job { Kind = "load", Target = ZdoOf(bestChest), Claim = best.Id, Point = bestChest.transform.position, Label = "Fetching " + bestItem };
        }

        /// <summary>
        /// Picks the cheapest trip to fuel a station, with cost counted as drone to chest plus
        /// chest to station. Fuel is looked for in the wood store if it is wood, and otherwise in
        /// the entry chest.
        /// </summary>
        Job PlanFuel()
        {
            Container best = null;
            string bestFuel = null;
            float bestCost = float.MaxValue;
            foreach (var station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || ClaimedByOther(station.Id) || !station.Operable || station.FuelWanted <= 0) continue;
                string fuel = station.FuelPrefab;
                if (string.IsNullOrEmpty(fuel)) continue;
                Container chest = FindChestWith(fuel);
                if (chest == null) continue;
                float cost = Vector3.Distance(transform.position, chest.transform.position) +
                             Vector3.Distance(chest.transform.position, station.Position);
                if (cost >= bestCost) continue;
                bestCost = cost;
                best = chest;
                bestFuel = fuel;
            }
            if (best == null) return null;
            // This job targets the chest and has no claim. On arrival, DoFuel chooses the station
            // to fuel again.
            return new Job { Kind = "fuel", Target = ZdoOf(best), Point = best.transform.position, Label = "Fetching " + bestFuel };
        }

        // Where what the drone carries goes: the chest a sorted item is meant for, the station it was
        // fetched for (or back to its chest if that station is set aside), a chest with room, any station
        // that takes it, and as a last resort the ground at the anchor.
        Job PlanDelivery(Vector3 anchor)
        {
            // The steps are tried in order, and each one clears the key it gave up on, so a stale
            // destination or target is not tried again.
            var zdo = m_nview.GetZDO();
            ZDOID dest = zdo.GetZDOID(KeyDest);
            if (dest != ZDOID.None)
            {
                Container chest = ContainerById(dest);
                if (chest != null && !IsMarkedOff(chest) && !IsPenalised(dest) && HasRoomFor(chest))
                    return new Job { Kind = "deposit", Target = dest, Point = chest.transform.position, Label = "Sorting " + Describe() };
                // The sort destination is dropped once it is missing, marked off, set aside or
                // full. The load then goes through the ordinary steps below.
                zdo.Set(KeyDest, ZDOID.None);
            }

            ZDOID target = zdo.GetZDOID(KeyTarget);
            if (target != ZDOID.None)
            {
                // The load goes back to its source chest only when the target station has been set
                // aside. A station that merely cannot take the load any more falls through to
                // general storage.
                bool penalised = IsPenalised(target);
                ButlerStation station = StationById(target);
                if (station != null && station.Alive && station.Operable && AcceptsAnything(station) && !penalised)
                    return new Job { Kind = "deposit_station", Target = target, Point = ApproachPoint(station), Label = "Loading " + Describe() };
                zdo.Set(KeyTarget, ZDOID.None);
                Container source = penalised ? ContainerById(zdo.GetZDOID(KeySource)) : null;
                if (source != null && !IsMarkedOff(source) && !IsPenalised(ZdoOf(source)) && HasRoomFor(source))
                    return new Job { Kind = "deposit", Target = ZdoOf(source), Point = source.transform.position, Label = "Storing " + Describe() };
            }

            // Storage comes before other stations, so anything that has no place of its own ends
            // up in the entry chest while it has room.
            Container store = ChestForProduct();
            if (store != null)
                return new Job { Kind = "deposit", Target = ZdoOf(store), Point = store.transform.position, Label = "Storing " + Describe() };

            ButlerStation wanting = StationWanting();
            if (wanting != null)
                return new Job { Kind = "deposit_station", Target = wanting.Id, Point = ApproachPoint(wanting), Label = "Loading " + Describe() };

            // The drop job empties the whole payload on the ground at the anchor.
            return new Job { Kind = "drop", Target = ZDOID.None, Point = anchor, Label = "Nowhere to put " + Describe() };
        }

        /// <summary>
        /// The nearest usable station that takes something in the payload, either as material or as
        /// wanted fuel.
        /// </summary>
        ButlerStation StationWanting()
        {
            ButlerStation best = null;
            float bestDistance = float.MaxValue;
            foreach (var station in m_stations)
            {
                if (!station.Alive || IsPenalised(station.Id) || ClaimedByOther(station.Id) || !station.Operable || !AcceptsAnything(station)) continue;
                float distance = Vector3.Distance(transform.position, station.Position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = station;
            }
            return best;
        }

        void Execute(float dt)
        {
            if (m_job == null)
            {
                // Idle drones report whether the scan found stations at all, then walk home.
                SetStatus(m_stations.Count == 0 ? "Nothing to serve." : "Nothing to do.");
                GoHome(dt);
                return;
            }
            SetStatus(m_job.Label);
            // Arrival is MoveTo returning true within ArriveDistance of the job's point.
            if (!MoveToPoint(dt, m_job.Point, ArriveDistance, m_job.Hurry))
            {
                // The deadline is checked only while the drone has not yet arrived. Once it
                // arrives, the job runs however long the walk took.
                if (UnityEngine.Time.time > m_jobDeadline)
                {
                    Penalise(m_job.Target);
                    Jotunn.Logger.LogInfo("[AlfarDrone] Could not reach " + m_job.Kind + " target; setting it aside for a few minutes.");
                    Release(m_job.Claim);
                    m_job = null;
                    m_nextPlan = 0f;
                }
                return;
            }

            bool done;
            switch (m_job.Kind)
            {
                case "load": done = DoLoad(); break;
                case "fuel": done = DoFuel(); break;
                case "collect": done = DoCollect(); break;
                case "deposit_station": done = DoDepositStation(); break;
                case "deposit": done = DoDeposit(); break;
                case "drop": DropPayload(); done = true; break;
                case "wait": done = true; break;
                case "repair": done = DoRepair(); break;
                case "farm": done = DoFarm(); break;
                case "farm_finish": done = DoFarmFinish(); break;
                case "sortfetch": done = DoSortFetch(); break;
                default: done = true; break;
            }
            // Whatever the outcome, the job ends and a new plan is due at once. A handler that did
            // nothing sets its target aside for the short penalty.
            if (!done) PenaliseShort(m_job.Target);
            Release(m_job.Claim);
            m_job = null;
            m_nextPlan = 0f;
        }

        /// <summary>
        /// On arrival, the station is chosen again from this chest: the first station in scan order
        /// that is usable, has free slots and takes an item here. The drone takes up to that
        /// station's free slots.
        /// </summary>
        bool DoLoad()
        {
            Container chest = ContainerById(m_job.Target);
            if (chest == null) return false;

            ButlerStation station = null;
            string item = null;
            foreach (var candidate in m_stations)
            {
                if (!candidate.Alive || !candidate.Operable || candidate.FreeSlots <= 0 || IsPenalised(candidate.Id)) continue;
                string accepted = FirstAccepted(candidate, chest);
                if (accepted == null) continue;
                station = candidate;
                item = accepted;
                break;
            }
            if (station == null || item == null) return false;

            int taken = TakeFrom(chest, item, station.FreeSlots);
            if (taken <= 0) return false;
            AddToPayload(item, taken);
            // The source chest and target station are stored, so PlanDelivery brings the load to
            // that station or, if it is set aside, back to the chest.
            m_nview.GetZDO().Set(KeySource, ZdoOf(chest));
            m_nview.GetZDO().Set(KeyTarget, station.Id);
            WritePayload();
            return true;
        }

        /// <summary>
        /// Fuels the first usable station in scan order that wants fuel this chest holds, taking up
        /// to the amount it wants.
        /// </summary>
        bool DoFuel()
        {
            Container chest = ContainerById(m_job.Target);
            if (chest == null) return false;
            foreach (var station in m_stations)
            {
                if (!station.Alive || !station.Operable || IsPenalised(station.Id)) continue;
                int wanted = station.FuelWanted;
                string fuel = station.FuelPrefab;
                if (wanted <= 0 || string.IsNullOrEmpty(fuel)) continue;
                int taken = TakeFrom(chest, fuel, wanted);
                if (taken <= 0) continue;
                AddToPayload(fuel, taken);
                m_nview.GetZDO().Set(KeySource, ZdoOf(chest));
                m_nview.GetZDO().Set(KeyTarget, station.Id);
                WritePayload();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pulls output from the station at the drone's position, then sweeps the drops around the
        /// station into the payload.
        /// </summary>
        bool DoCollect()
        {
            ButlerStation station = StationById(m_job.Target);
            if (station == null || !station.Alive) return false;

            bool pulled = false;
            // Pulls up to OutputPulls times, stopping early once the station reports no output.
            for (int i = 0; i < station.OutputPulls && station.HasOutput; i++)
            {
                station.PullOutput(transform.position);
                pulled = true;
            }
            int before = PayloadCount();
            SweepDrops(station.Position);
            // The fed-by chest is only recorded when something was actually picked up. The job
            // still counts as done when output was pulled but nothing was gathered.
            bool picked = PayloadCount() > before;
            if (picked)
            {
                ZDOID fedBy = station.Nview.GetZDO().GetZDOID(KeyFedBy);
                m_nview.GetZDO().Set(KeySource, fedBy);
                // Product has no target station, so PlanDelivery sends it to storage or to any
                // station that takes it.
                m_nview.GetZDO().Set(KeyTarget, ZDOID.None);
                WritePayload();
            }
            return picked | pulled;
        }

        bool DoDepositStation()
        {
            ButlerStation station = StationById(m_job.Target);
            if (station == null || !station.Alive || !station.Operable) return false;

            bool added = false;
            // Walks the payload backwards, so RemoveAt does not skip the entry that follows a
            // removed one.
            for (int i = m_payload.Count - 1; i >= 0; i--)
            {
                Load load = m_payload[i];
                while (load.Count > 0 && station.FreeSlots > 0 && station.Accepts(load.Name))
                {
                    station.Add(load.Name);
                    load.Count--;
                    added = true;
                }
                // Whatever the station would not take as material goes in as fuel, up to
                // FuelWanted. For example, 10 of the fuel item with 6 free slots that accept it
                // and 3 fuel wanted gives 6 loaded, 3 burned and 1 still carried.
                if (load.Count > 0 && load.Name == station.FuelPrefab)
                {
                    int wanted = station.FuelWanted;
                    while (load.Count > 0 && wanted > 0)
                    {
                        station.AddFuel();
                        load.Count--;
                        wanted--;
                        added = true;
                    }
                }
                if (load.Count <= 0) m_payload.RemoveAt(i);
            }

            if (added)
            {
                // The station remembers which chest fed it, so its product can go back there.
                ZDOID source = m_nview.GetZDO().GetZDOID(KeySource);
                // The drone takes ownership of the station's network object before writing the
                // fed-by chest to it.
                if (source != ZDOID.None && station.Nview.IsValid())
                {
                    if (!station.Nview.IsOwner()) station.Nview.ClaimOwnership();
                    station.Nview.GetZDO().Set(KeyFedBy, source);
                }
            }
            // The target survives a partial delivery, so the next plan can bring the rest back to
            // the same station while it still accepts it.
            if (m_payload.Count == 0) m_nview.GetZDO().Set(KeyTarget, ZDOID.None);
            WritePayload();
            return added;
        }

        /// <summary>
        /// Stores the payload one item at a time into the chest behind the job's target, after
        /// taking ownership of it.
        /// </summary>
        bool DoDeposit()
        {
            Container chest = ContainerById(m_job.Target);
            if (chest == null) return false;
            ZNetView nview = chest.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;
            if (!nview.IsOwner()) nview.ClaimOwnership();
            Inventory inv = chest.GetInventory();
            if (inv == null) return false;

            bool stored = false;
            for (int i = m_payload.Count - 1; i >= 0; i--)
            {
                Load load = m_payload[i];
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(load.Name) : null;
                if (prefab == null) continue;
                // Adding one at a time lets a stack go in part way. Items whose prefab is unknown
                // stay in the payload.
                while (load.Count > 0 && inv.CanAddItem(prefab, 1) && inv.AddItem(prefab, 1))
                {
                    load.Count--;
                    stored = true;
                }
                if (load.Count <= 0) m_payload.RemoveAt(i);
            }

            // The chest is saved only when something went in. The payload is rewritten either way.
            if (stored && ContainerSaveMethod != null) ContainerSaveMethod.Invoke(chest, null);
            WritePayload();
            // A chest that could not take everything is set aside for the long penalty, so the
            // next plan looks for another place. A full delivery ends any sort destination.
            if (m_payload.Count > 0) Penalise(m_job.Target);
            else m_nview.GetZDO().Set(KeyDest, ZDOID.None);
            return stored;
        }

        /// <summary>
        /// Expired claims, and claims held by a destroyed drone, are removed here as they are met.
        /// A drone's own claim never blocks it.
        /// </summary>
        bool ClaimedByOther(ZDOID id)
        {
            if (id == ZDOID.None) return false;
            KeyValuePair<AlfarDroneAI, float> claim;
            if (!s_claims.TryGetValue(id, out claim)) return false;
            if (claim.Key == null || UnityEngine.Time.time >= claim.Value)
            {
                s_claims.Remove(id);
                return false;
            }
            return claim.Key != this;
        }

        /// <summary>
        /// Overwrites any entry for the id, setting this drone as claimer with a fresh 30 s expiry.
        /// ZDOID.None is never claimed.
        /// </summary>
        void Claim(ZDOID id)
        {
            if (id != ZDOID.None)
                s_claims[id] = new KeyValuePair<AlfarDroneAI, float>(this, UnityEngine.Time.time + ClaimSeconds);
        }

        /// <summary>
        /// Removes the claim only if this drone holds it, so releasing never frees another drone's
        /// claim.
        /// </summary>
        void Release(ZDOID id)
        {
            KeyValuePair<AlfarDroneAI, float> claim;
            if (id != ZDOID.None && s_claims.TryGetValue(id, out claim) && claim.Key == this)
                s_claims.Remove(id);
        }

        #region Repairing

        // The nearest damaged piece in the nexus, or the nearest hurt fellow drone if that is nearer.
        Job PlanRepair(Vector3 anchor)
        {
            // Pieces come from the last scan. Hurt drones are searched in All within the nexus
            // radius of the anchor, without the bonus.
            WearNTear piece = null;
            AlfarDroneAI drone = null;
            float bestDistance = float.MaxValue;
            foreach (var wnt in m_damaged)
            {
                if (wnt == null) continue;
                ZDOID id = ZdoOf(wnt);
                if (IsPenalised(id) || ClaimedByOther(id)) continue;
                float distance = Vector3.Distance(transform.position, wnt.transform.position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                piece = wnt;
            }
            foreach (var other in All)
            {
                if (other == null || other == this || other.m_character == null || other.m_character.IsDead()) continue;
                // A drone counts as hurt when more than half a point below its maximum health.
                if (other.m_character.GetHealth() >= other.m_character.GetMaxHealth() - 0.5f) continue;
                if (Vector3.Distance(other.transform.position, anchor) > AlfarNexusConfig.NexusRadius.Value) continue;
                ZDOID id = ZdoOf(other);
                if (IsPenalised(id) || ClaimedByOther(id)) continue;
                float distance = Vector3.Distance(transform.position, other.transform.position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                // A hurt drone nearer than the best piece replaces it, so only one kind of target
                // is ever returned.
                drone = other;
                piece = null;
            }
            if (piece != null)
            {
                ZDOID id = ZdoOf(piece);
                return new Job { Kind = "repair", Target = id, Claim = id, Point = piece.transform.position, Label = "Repairing" };
            }
            if (drone != null)
            {
                ZDOID id = ZdoOf(drone);
                return new Job { Kind = "repair", Target = id, Claim = id, Point = drone.transform.position, Label = "Mending a drone" };
            }
            return null;
        }

        /// <summary>
        /// Finds the target by its ZDOID among loaded instances. A piece counts as done when
        /// WearNTear.Repair reports success.
        /// </summary>
        bool DoRepair()
        {
            if (ZNetScene.instance == null) return false;
            var instance = ZNetScene.instance.FindInstance(m_job.Target);
            if (instance == null) return false;

            var piece = instance.GetComponent<WearNTear>();
            if (piece != null) return piece.Repair();

            // The heal is for another drone only.
            var other = instance.GetComponent<Character>();
            // Healing is to full, and only for a live creature that is itself a drone.
            if (other != null && !other.IsDead() && instance.GetComponent<AlfarDroneAI>() != null)
            {
                other.Heal(other.GetMaxHealth(), true);
                return true;
            }
            return false;
        }

        #endregion

        #region Growing

        /// <summary>
        /// One entry for each crop that can be replanted: the sapling to spawn and the item a
        /// replant uses up.
        /// </summary>
        class PlantInfo
        {
            public GameObject Sapling;
            public string Item;
        }

        // Which sapling grows into each crop and which item it is planted from, so a harvested crop can be put back.
        static void BuildPlants()
        {
            // Runs once, on the first farming plan made after the scene exists, by walking every
            // registered prefab.
            if (s_plantsBuilt || ZNetScene.instance == null) return;
            s_plantsBuilt = true;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                var plant = prefab.GetComponent<Plant>();
                var pieceOfTree = prefab.GetComponent<Piece>();
                // Only prefabs that are both plants and buildable pieces with at least one
                // resource are considered.
                if (plant == null || pieceOfTree == null || plant.m_grownPrefabs == null ||
                    pieceOfTree.m_resources == null || pieceOfTree.m_resources.Length == 0 ||
                    pieceOfTree.m_resources[0].m_resItem == null) continue;

                // The first building resource is taken as the replant item.
                string item = pieceOfTree.m_resources[0].m_resItem.gameObject.name;
                foreach (var grown in plant.m_grownPrefabs)
                {
                    // When several saplings grow the same crop, the first one found keeps the
                    // entry.
                    if (grown != null && !s_plants.ContainsKey(grown.name))
                        s_plants[grown.name] = new PlantInfo { Sapling = prefab, Item = item };
                }
            }
            Jotunn.Logger.LogInfo(string.Format("[AlfarDrone] {0} replantable crops known.", s_plants.Count));
        }

        /// <summary>
        /// Uses a full scene search, throttled to once every four seconds and shared across drones.
        /// </summary>
        static void RefreshPickables()
        {
            if (UnityEngine.Time.time - s_pickScanAt < 4f) return;
            s_pickScanAt = UnityEngine.Time.time;
            s_pickables.Clear();
            s_pickables.AddRange(UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// Reads the private picked flag. If the field was not found, every pickable counts as
        /// unpicked.
        /// </summary>
        static bool IsPicked(Pickable pickable)
        {
            return PickedField != null && (bool)PickedField.GetValue(pickable);
        }

        // Whether the pickable drops the item the crop is replanted from.
        static bool Yields(Pickable p, string item) {
            // Matches the replant item by prefab name against the pickable's main item and each
            // extra drop.
            if (p.m_itemPrefab != null && p.m_itemPrefab.name == item) return true;
            if (p.m_extraDrops != null && p.m_extraDrops.m_drops != null)
                foreach (var d in p.m_extraDrops.m_drops) if (d.m_item != null && d.m_item.name == item) return true;
            return false;
        }

        /// <summary>
        /// Matches when any list entry occurs in the prefab name, ignoring case. The list is split
        /// once and cached, so later config changes are not seen. An entry of only spaces is
        /// skipped.
        /// </summary>
        static bool IsWildTarget(string prefabName)
        {
            if (s_wild == null)
                s_wild = AlfarNexusConfig.WildPickables.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string wild in s_wild)
                if (wild.Trim().Length > 0 && prefabName.IndexOf(wild.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // The nearest pickable in the nexus: a refilling one only if it is on the wild list, a crop only
        // if it yields what it is replanted from.
        Job PlanFarm(Vector3 anchor)
        {
            // Pickables are searched within the nexus radius of the anchor, without this drone's
            // bonus.
            BuildPlants();
            RefreshPickables();
            float radius = AlfarNexusConfig.NexusRadius.Value;
            Pickable best = null;
            PlantInfo bestPlant = null;
            float bestDistance = float.MaxValue;
            foreach (var pickable in s_pickables)
            {
                if (pickable == null || !pickable.gameObject.activeInHierarchy) continue;
                // Inactive, distant, already picked, set-aside or claimed pickables are skipped.
                if (Vector3.Distance(pickable.transform.position, anchor) > radius || IsPicked(pickable)) continue;
                ZDOID id = ZdoOf(pickable);
                if (id == ZDOID.None || IsPenalised(id) || ClaimedByOther(id)) continue;

                string name = Utils.GetPrefabName(pickable.gameObject);
                PlantInfo plant = null;
                // A pickable that respawns is taken only from the wild list and is never
                // replanted. Any other pickable needs a known plant whose drops include its
                // replant item.
                if (pickable.m_respawnTimeMinutes > 0f)
                {
                    if (!IsWildTarget(name)) continue;
                }
                else if (!s_plants.TryGetValue(name, out plant) || !Yields(pickable, plant.Item)) continue;

                float distance = Vector3.Distance(transform.position, pickable.transform.position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = pickable;
                bestPlant = plant;
            }
            if (best == null) return null;
            // The plant entry is kept now, and DoFarmFinish uses it once the pick has settled.
            m_farmInfo = bestPlant;
            ZDOID target = ZdoOf(best);
            return new Job { Kind = "farm", Target = target, Claim = target, Point = best.transform.position, Label = "Harvesting" };
        }

        /// <summary>
        /// Picks the crop by interacting with it as the drone. It records the spot, rotation and
        /// settle time that Plan waits for before planning farm_finish.
        /// </summary>
        bool DoFarm()
        {
            if (ZNetScene.instance == null) return false;
            var instance = ZNetScene.instance.FindInstance(m_job.Target);
            var pickable = instance != null ? instance.GetComponent<Pickable>() : null;
            if (pickable == null || IsPicked(pickable)) return false;

            var humanoid = m_character as Humanoid;
            if (humanoid == null) return false;

            Vector3 point = pickable.transform.position;
            Quaternion rot = pickable.transform.rotation;
            // Position and rotation are read before Interact, in case the pick removes or changes
            // the pickable.
            if (!pickable.Interact(humanoid, false, false)) return false;

            m_farmSpot = point;
            m_farmRot = rot;
            m_farmReadyAt = UnityEngine.Time.time + 0.8f; // a moment for the pick and anything it dropped to settle
            return true;
        }

        /// <summary>
        /// Clears the farm state first, so a crop can never be finished twice. It then sweeps the
        /// drops around the spot into the payload.
        /// </summary>
        bool DoFarmFinish()
        {
            var spot = m_farmSpot;
            var plant = m_farmInfo;
            m_farmSpot = null;
            m_farmInfo = null;
            if (!spot.HasValue) return false;

            SweepDrops(spot.Value);

            if (plant != null)
            {
                bool used = false;
                // One replant item is taken out of the payload. Everything else harvested stays
                // carried and goes out through PlanDelivery.
                foreach (var load in m_payload)
                    if (load.Name == plant.Item && load.Count > 0) { load.Count--; used = true; break; }
                m_payload.RemoveAll(l => l.Count <= 0);
                WritePayload();

                // The sapling is spawned at the crop's old spot and rotation, and only when a
                // replant item was found.
                if (used && plant.Sapling != null) Instantiate(plant.Sapling, spot.Value, m_farmRot);
                else Jotunn.Logger.LogWarning("[AlfarDrone] Harvested a crop but found no '" + plant.Item + "' to put back.");
            }

            // The harvest has no source or station, so PlanDelivery treats it as product.
            m_nview.GetZDO().Set(KeySource, ZDOID.None);
            m_nview.GetZDO().Set(KeyTarget, ZDOID.None);
            return true;
        }

        #endregion

        #region Sorting the entry chest

        /// <summary>
        /// True when any usable station takes the item as material or burns it as fuel.
        /// </summary>
        bool AnyStationAccepts(string prefabName)
        {
            foreach (var station in m_stations)
            {
                if (!station.Alive || !station.Operable) continue;
                if (station.Accepts(prefabName) || prefabName == station.FuelPrefab) return true;
            }
            return false;
        }

        // A chest that already holds the item, else the first empty one.
        Container DestinationFor(string prefabName)
        {
            // The chest must be able to take one more of the item. Chests are matched by the
            // prefab names of items they already hold, and the first empty chest in scan order is
            // the fallback.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null) return null;
            Container empty = null;
            foreach (var chest in m_chests)
            {
                if (chest == null || chest.IsInUse()) continue;
                ZDOID id = ZdoOf(chest);
                if (IsPenalised(id) || ClaimedByOther(id)) continue;
                var inv = chest.GetInventory();
                if (inv == null || !inv.CanAddItem(prefab, 1)) continue;
                if (inv.GetAllItems().Count == 0) { if (empty == null) empty = chest; }
                else
                    foreach (var have in inv.GetAllItems())
                        if (have != null && have.m_dropPrefab != null && have.m_dropPrefab.name == prefabName) return chest;
            }
            return empty;
        }

        // Anything in the entry chest that no station works with, and wood, is carried to a chest that
        // takes it. What a station takes stays as work.
        Job PlanSort()
        {
            // Nothing is sorted while the entry chest is missing, open or set aside.
            if (m_entry == null || m_entry.IsInUse()) return null;
            ZDOID entryId = ZdoOf(m_entry);
            if (IsPenalised(entryId)) return null;
            Inventory inv = m_entry.GetInventory();
            if (inv == null) return null;

            string sigil = "AlfarSigil";
            bool said = false;
            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                // The sigil stays where it is.
                if (name == sigil) continue;
                // Wood is always moved out, even when a station takes it, while other station
                // materials stay in the entry chest as work. At most one line is said per pass.
                if (!IsWood(name) && AnyStationAccepts(name))
                {
                    if (!said) said = Say("rov_msg_alfar_drone_sort_keep", name, KeepRepeatSeconds);
                    continue;
                }
                // The first item that has somewhere to go becomes the job, and later items wait
                // for later passes.
                Container dest = DestinationFor(name);
                if (dest == null)
                {
                    if (!said) said = Say("rov_msg_alfar_drone_sort_nowhere", name, NowhereRepeatSeconds);
                    continue;
                }
                m_sortItem = name;
                m_sortDest = ZdoOf(dest);
                // The trip goes to the entry chest, but the claim is on the destination chest, so
                // two drones do not sort into the same one at once.
                return new Job { Kind = "sortfetch", Target = entryId, Claim = m_sortDest, Point = m_entry.transform.position, Label = "Sorting " + name };
            }
            return null;
        }

        /// <summary>
        /// Takes up to 40 of the chosen item from the entry chest. It sets KeyDest, so PlanDelivery
        /// carries the items straight to the destination chest.
        /// </summary>
        bool DoSortFetch()
        {
            if (m_sortItem == null || m_sortDest == ZDOID.None) return false;
            Container chest = ContainerById(m_job.Target);
            if (chest == null) return false;
            int taken = TakeFrom(chest, m_sortItem, 40);
            if (taken <= 0) return false;
            AddToPayload(m_sortItem, taken);
            m_nview.GetZDO().Set(KeyDest, m_sortDest);
            m_nview.GetZDO().Set(KeyTarget, ZDOID.None);
            WritePayload();
            return true;
        }

        #endregion

        #region Speaking

        // What the drone says about itself goes into its own network object together with what it is
        // talking about, and every client near enough says it over the drone's head. Each line for each
        // item is said at most once per repeat period.
        bool Say(string key, string item, float repeatSeconds, string station = "")
        {
            // A muted line returns false, which lets callers such as PlanSort go on to try their
            // next item.
            string mention = key + "|" + item;
            float next;
            if (s_nextMention.TryGetValue(mention, out next) && UnityEngine.Time.time < next) return false;
            s_nextMention[mention] = UnityEngine.Time.time + repeatSeconds;
            var z = m_nview.GetZDO();
            z.Set(KeySayKey, key);
            z.Set(KeySayItem, item);
            z.Set(KeySayStation, station);
            // The counter is bumped after the other fields are written, so every listener sees it
            // change and reads the fields with it.
            z.Set(KeySaySeq, z.GetInt(KeySaySeq, 0) + 1);
            return true;
        }

        /// <summary>
        /// Speaks at most once per change of the counter. Several changes between polls are heard
        /// as one line, with the latest contents.
        /// </summary>
        void Listen()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            var z = m_nview.GetZDO();
            int seq = z.GetInt(KeySaySeq, 0);
            if (seq == m_heardSeq) return;
            m_heardSeq = seq;

            var player = Player.m_localPlayer;
            if (player == null || Chat.instance == null) return;
            // The counter is marked as heard before this distance check, so a player who comes
            // into range later does not hear an old line.
            if (Vector3.Distance(player.transform.position, transform.position) > SpeechRange) return;

            string itemName = z.GetString(KeySayItem, "");
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // The prefab name is turned into the item's display name when the prefab is known;
            // otherwise the raw name is used.
            string what = item != null ? item.m_itemData.m_shared.m_name : itemName;
            string line = ModText.Get(z.GetString(KeySayKey, ""),
                what, "$rov_piece_alfar_inngangskista_name", "$rov_piece_alfar_eldividarkista_name", z.GetString(KeySayStation, ""));
            string who = m_character != null ? Localization.instance.Localize(m_character.m_name) : "";
            // Shows the line over the drone for 8 seconds and also adds it to the chat log.
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.5f, SpeechRange,
                8f, who, line, false);
            Chat.instance.AddString(who, line, Talker.Type.Normal, false);
        }

        // Watches the kilns. A station with room and nothing to work on, whose wood is not in the wood
        // store but in one of the other chests, gets the drone to say which wood is in the wrong place.
        void CheckIdleKiln()
        {
            if (UnityEngine.Time.time < m_nextKilnCheck) return;
            m_nextKilnCheck = UnityEngine.Time.time + 30f;
            foreach (var station in m_stations)
            {
                if (!station.Alive || !station.Operable || station.HasWork || station.FreeSlots <= 0) continue;
                // A station that can already get wood from the wood store is not reported.
                if (m_wood != null && FirstAccepted(station, m_wood) != null) continue;
                string waiting = WoodElsewhereFor(station);
                if (waiting == null) continue;
                Piece stationPiece = station.Behaviour.GetComponent<Piece>();
                string stationName = stationPiece != null ? stationPiece.m_name : "";
                // The pass ends after the first line that was actually said, so muted lines do not
                // use up the pass.
                if (Say("rov_msg_alfar_drone_kiln_wood", waiting, NowhereRepeatSeconds, stationName)) return; // one line for the pass is enough
            }
        }

        // The wood this kiln would take that sits in the entry chest or one of the other chests.
        string WoodElsewhereFor(ButlerStation station)
        {
            // Checks the entry chest first, then the other chests in scan order.
            if (m_entry != null) { string w = WoodIn(m_entry, station); if (w != null) return w; }
            foreach (var chest in m_chests) { string w = WoodIn(chest, station); if (w != null) return w; }
            return null;
        }

        /// <summary>
        /// The first item in the chest that is wood and that the station accepts.
        /// </summary>
        static string WoodIn(Container chest, ButlerStation station)
        {
            var inv = chest != null ? chest.GetInventory() : null;
            if (inv == null) return null;
            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                if (IsWood(name) && station.Accepts(name)) return name;
            }
            return null;
        }

        #endregion

        #region Reports

        /// <summary>
        /// Lists every drone within 60 m of the player and gives the nearest one a sorting and
        /// station report. Each line goes to the log and to the top-left message area.
        /// </summary>
        public static void DebugReport(Player player)
        {
            var lines = new List<string>();
            AlfarDroneAI nearest = null;
            float nearestDistance = 60f;
            foreach (var drone in All)
            {
                if (drone == null || drone.m_ai == null) continue;
                float distance = Vector3.Distance(drone.transform.position, player.transform.position);
                if (distance > 60f) continue;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = drone;
                }

                Character target = drone.m_ai.GetTargetCreature();
                string targetText = target != null
                    ? string.Format("{0} {1:0}m", Utils.GetPrefabName(target.gameObject), Vector3.Distance(target.transform.position, drone.transform.position))
                    : "none";
                lines.Add(string.Format("[RoV drone] {0:0}m: '{1}' job {2} ", distance, drone.Status, drone.m_job != null ? drone.m_job.Kind : "none") +
                          string.Format("carry {0} fight {1} vanilla target {2} ", drone.PayloadCount(), drone.m_fighting, targetText) +
                          string.Format("alerted {0} flying {1} owner {2}", drone.m_ai.IsAlerted(), drone.m_character.IsFlying(), drone.m_nview.IsOwner()));

                Character enemy = BaseAI.FindClosestEnemy(drone.m_character, drone.transform.position, FightRange);
                string enemyText = enemy != null
                    ? string.Format("{0} {1:0}m", Utils.GetPrefabName(enemy.gameObject), Vector3.Distance(enemy.transform.position, drone.transform.position))
                    : "none";
                lines.Add(string.Format("[RoV drone]   fight left {0:0.0}s, ", Mathf.Max(0f, drone.m_fightUntil - UnityEngine.Time.time)) +
                          string.Format("closest enemy {0}, in reach {1}", enemyText, target != null && drone.InFightReach(target)));
            }

            if (nearest == null)
                lines.Add("[RoV drone] no worker drone within 60m");
            else
            {
                lines.AddRange(nearest.SortReport());
                lines.AddRange(nearest.StationReport());
            }

            foreach (string line in lines)
            {
                Debug.Log(line);
                player.Message(MessageHud.MessageType.TopLeft, line, 0, null, false);
            }
        }

        /// <summary>
        /// Explains what each scanned station would load. It also lists stations that lie up to 15
        /// m outside the radius and so are missed by Scan.
        /// </summary>
        IEnumerable<string> StationReport()
        {
            Vector3? anchor = Anchor;
            if (!anchor.HasValue)
            {
                yield return "[RoV station] no anchor";
                yield break;
            }

            float radius = AlfarNexusConfig.NexusRadius.Value + m_radiusBonus;
            yield return string.Format("[RoV station] anchor {0:0}m from drone, ", Vector3.Distance(transform.position, anchor.Value)) +
                         string.Format("radius {0:0}, scanned {1:0}s ago, {2} stations, {3} chests", radius, UnityEngine.Time.time - m_scannedAt, m_stations.Count, m_chests.Count);

            if (m_wood == null)
                yield return "[RoV station] no Eldividarkista in range (or it is open, or holds the sigil)";
            else
            {
                var held = new List<string>();
                Inventory inv = m_wood.GetInventory();
                if (inv != null)
                    foreach (var item in inv.GetAllItems())
                        held.Add(item.m_dropPrefab != null
                            ? string.Format("{0}x{1}", item.m_dropPrefab.name, item.m_stack)
                            : item.m_shared.m_name + "(no prefab)");
                yield return string.Format("[RoV station] Eldividarkista {0:0}m from anchor, ", Vector3.Distance(m_wood.transform.position, anchor.Value)) +
                             string.Format("open {0}, penalty {1}, holds [{2}]", m_wood.IsInUse(), IsPenalised(ZdoOf(m_wood)), string.Join(", ", held.ToArray()));
            }

            foreach (var station in m_stations)
            {
                if (!station.Alive)
                {
                    yield return "[RoV station] (a station that is gone)";
                    continue;
                }
                Container chest;
                string material = FindMaterialFor(station, out chest);
                string load = material == null ? "nothing" : material + " from " + (chest == m_wood ? "Eldividarkista" : "entry");
                yield return "[RoV station] " + Utils.GetPrefabName(station.Behaviour.gameObject) + " " +
                             string.Format("{0:0}m: operable {1} free {2} ", Vector3.Distance(station.Position, anchor.Value), station.Operable, station.FreeSlots) +
                             string.Format("work {0} wood {1} penalty {2} ", station.HasWork, station.Accepts("Wood"), IsPenalised(station.Id)) +
                             string.Format("claimed {0} fuel {1}/{2} | load: {3}", ClaimedByOther(station.Id), station.FuelPrefab ?? "-", station.FuelWanted, load);
            }

            var pieces = AllPiecesField != null ? AllPiecesField.GetValue(null) as List<Piece> : null;
            if (pieces == null) yield break;
            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                float distance = Vector3.Distance(piece.transform.position, anchor.Value);
                // Only stations are listed here, and only those between the radius and 15 m beyond
                // it.
                if (distance <= radius || distance > radius + 15f || ButlerStation.From(piece.gameObject) == null) continue;
                yield return string.Format("[RoV station] {0} {1:0}m: OUTSIDE the radius by {2:0.0}m", Utils.GetPrefabName(piece.gameObject), distance, distance - radius);
            }
        }

        /// <summary>
        /// Gives the verdict PlanSort would reach for each distinct item in the entry chest, with
        /// each prefab named once.
        /// </summary>
        IEnumerable<string> SortReport()
        {
            if (m_entry == null)
            {
                yield return "[RoV sort] no entry chest in range";
                yield break;
            }
            if (m_entry.IsInUse()) yield return "[RoV sort] entry chest is open";
            if (IsPenalised(ZdoOf(m_entry))) yield return "[RoV sort] entry chest is set aside (penalty)";

            Inventory inv = m_entry.GetInventory();
            if (inv == null) yield break;

            var seen = new HashSet<string>();
            foreach (var item in inv.GetAllItems())
            {
                if (item == null) continue;
                if (item.m_dropPrefab == null)
                {
                    yield return "[RoV sort] " + item.m_shared.m_name + ": no drop prefab";
                    continue;
                }
                string name = item.m_dropPrefab.name;
                // Each prefab name is reported once, however many stacks of it there are.
                if (!seen.Add(name)) continue;
                string verdict;
                if (name == "AlfarSigil")
                    verdict = "sigil, stays";
                else if (!IsWood(name) && AnyStationAccepts(name))
                    verdict = "a station takes it, stays as work";
                else
                {
                    Container dest = DestinationFor(name);
                    verdict = dest != null
                        ? string.Format("goes to chest at {0:0}m", Vector3.Distance(dest.transform.position, m_entry.transform.position))
                        : string.Format("nowhere: no storage chest holds it and none is empty ({0} chests)", m_chests.Count);
                }
                yield return "[RoV sort] " + name + ": " + verdict;
            }
        }

        #endregion

        #region Moving

        // A point just outside the station's colliders, on the side the drone is coming from.
        Vector3 ApproachPoint(ButlerStation station)
        {
            // Falls back to the station's own position when it has no enabled solid colliders.
            Vector3 position = station.Position;
            bool found = false;
            Bounds bounds = new Bounds(position, Vector3.zero);
            foreach (var collider in station.Behaviour.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                if (found) bounds.Encapsulate(collider.bounds);
                else
                {
                    bounds = collider.bounds;
                    found = true;
                }
            }
            if (!found) return position;

            // The approach is along the flat direction from the colliders' centre toward the
            // drone. When the drone stands at the centre, the station's forward direction is used.
            Vector3 away = transform.position - bounds.center;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = station.Transform.forward;
            // The distance is one metre past the larger horizontal half-extent. For example,
            // extents of 2 by 3 put the point 4 m from the centre.
            float reach = Mathf.Max(bounds.extents.x, bounds.extents.z) + 1f;
            Vector3 point = bounds.center + away.normalized * reach;
            // The point takes the station's height, not the bounds' height.
            point.y = position.y;
            return point;
        }

        /// <summary>
        /// Returns true once within distance of the point. A missing AI or movement method counts
        /// as arrived, so jobs still run.
        /// </summary>
        bool MoveToPoint(float dt, Vector3 point, float distance, bool run)
        {
            if (m_ai == null || MoveToMethod == null) return true;
            m_moveArgs[0] = dt;
            m_moveArgs[1] = point;
            m_moveArgs[2] = distance;
            m_moveArgs[3] = run;
            return (bool)MoveToMethod.Invoke(m_ai, m_moveArgs);
        }

        /// <summary>
        /// Without an anchor the drone stops in place.
        /// </summary>
        void GoHome(float dt)
        {
            var anchor = Anchor;
            if (!anchor.HasValue)
            {
                if (m_ai != null) m_ai.StopMoving();
                return;
            }
            MoveToPoint(dt, anchor.Value, m_homeDistance, false);
        }

        #endregion

        #region Carrying

        /// <summary>
        /// Looks up the "item" layer mask on first use and caches it. If that layer is missing, -1
        /// (every layer) is used.
        /// </summary>
        static int ItemMask()
        {
            if (s_itemMask >= 0) return s_itemMask;
            int mask = LayerMask.GetMask("item");
            s_itemMask = mask != 0 ? mask : -1;
            return s_itemMask;
        }

        /// <summary>
        /// True when any collider within CollectRadius belongs to an item drop with item data.
        /// </summary>
        bool HasDropsNear(Vector3 point)
        {
            foreach (var collider in Physics.OverlapSphere(point, CollectRadius, ItemMask()))
            {
                if (collider == null) continue;
                var drop = collider.GetComponentInParent<ItemDrop>();
                if (drop != null && drop.m_itemData != null) return true;
            }
            return false;
        }

        // Picks up what lies around a point into the payload, up to the payload cap.
        void SweepDrops(Vector3 point)
        {
            // Each drop's whole stack is counted (at least one), and the drop is then destroyed
            // through the network scene.
            foreach (var collider in Physics.OverlapSphere(point, CollectRadius, ItemMask()))
            {
                if (collider == null) continue;
                if (PayloadCount() >= PayloadCap) return;
                var drop = collider.GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) continue;
                var nview = drop.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                // The drone takes ownership of the drop before destroying it.
                if (!nview.IsOwner()) nview.ClaimOwnership();
                string name = drop.m_itemData.m_dropPrefab != null ? drop.m_itemData.m_dropPrefab.name : Utils.GetPrefabName(drop.gameObject);
                if (string.IsNullOrEmpty(name)) continue;
                AddToPayload(name, Mathf.Max(1, drop.m_itemData.m_stack));
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(drop.gameObject);
            }
        }

        /// <summary>
        /// Drops the whole payload beside the drone and clears it. Without ObjectDB, or for names
        /// with no prefab, items are cleared without dropping.
        /// </summary>
        public void DropPayload()
        {
            if (m_payload.Count == 0) return;
            if (ObjectDB.instance == null)
            {
                m_payload.Clear();
                return;
            }
            Vector3 origin = transform.position + Vector3.up * 0.4f;
            foreach (var load in m_payload)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(load.Name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null) continue;
                int left = load.Count;
                // Splits each load into stacks no larger than the item's maximum. For example, 120
                // with a maximum of 50 drops as 50, 50 and 20, each scattered within 0.3 m.
                int stackSize = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int amount = Mathf.Min(left, stackSize);
                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    ItemDrop.DropItem(data, amount, origin + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
                    left -= amount;
                }
            }
            m_payload.Clear();
            WritePayload();
        }

        /// <summary>
        /// Removes up to want of the named item from the chest and returns how many were removed.
        /// It never takes the sigil, and it takes ownership of the chest first.
        /// </summary>
        int TakeFrom(Container chest, string prefabName, int want)
        {
            if (chest == null || want <= 0) return 0;
            if (prefabName == "AlfarSigil") return 0;
            ZNetView nview = chest.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return 0;
            if (!nview.IsOwner()) nview.ClaimOwnership();
            Inventory inv = chest.GetInventory();
            if (inv == null) return 0;

            // The matching stacks are gathered first, so the inventory is not changed while it is
            // being listed.
            var matching = new List<ItemDrop.ItemData>();
            foreach (var item in inv.GetAllItems())
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName) matching.Add(item);

            int taken = 0;
            foreach (var item in matching)
            {
                if (taken >= want) break;
                int amount = Mathf.Min(item.m_stack, want - taken);
                if (amount <= 0) continue;
                inv.RemoveItem(item, amount);
                taken += amount;
            }
            // The chest is saved once, and only when something was removed.
            if (taken > 0 && ContainerSaveMethod != null) ContainerSaveMethod.Invoke(chest, null);
            return taken;
        }

        /// <summary>
        /// Exact prefab-name membership in the wood set.
        /// </summary>
        internal static bool IsWood(string prefabName)
        {
            return s_woodFamily.Contains(prefabName);
        }

        /// <summary>
        /// The entry chest is tried before the wood store. FirstAccepted only offers wood from the
        /// wood store and only non-wood from the entry chest.
        /// </summary>
        string FindMaterialFor(ButlerStation station, out Container chest)
        {
            foreach (var candidate in new[] { m_entry, m_wood })
            {
                if (candidate == null || candidate.IsInUse()) continue;
                string item = FirstAccepted(station, candidate);
                if (item != null)
                {
                    chest = candidate;
                    return item;
                }
            }
            chest = null;
            return null;
        }

        // Wood is only taken from the wood store and everything else only from the other chest; the
        // sigil and the station's own fuel are never fed to it.
        string FirstAccepted(ButlerStation station, Container chest)
        {
            Inventory inv = chest != null ? chest.GetInventory() : null;
            if (inv == null) return null;
            // Decides what this chest may supply: wood only from the wood store, and only non-wood
            // from any other chest.
            bool woodStore = chest == m_wood;
            string sigil = "AlfarSigil";
            string fuel = station.FuelPrefab;
            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                // The station's own fuel is skipped here, because PlanFuel and DoFuel supply it
                // instead.
                if (name == sigil || name == fuel) continue;
                if (IsWood(name) == woodStore && station.Accepts(name)) return name;
            }
            return null;
        }

        /// <summary>
        /// Looks in one chest only: the wood store for wood, the entry chest for anything else.
        /// Returns it if it holds the named item and is not open.
        /// </summary>
        Container FindChestWith(string prefabName)
        {
            Container chest = IsWood(prefabName) ? m_wood : m_entry;
            if (chest == null || chest.IsInUse()) return null;
            Inventory inv = chest.GetInventory();
            if (inv == null) return null;
            foreach (var item in inv.GetAllItems())
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName) return chest;
            return null;
        }

        // The entry chest first, then the nearest other chest with room.
        Container ChestForProduct()
        {
            if (m_entry != null && !m_entry.IsInUse() && !IsPenalised(ZdoOf(m_entry)) && HasRoomFor(m_entry)) return m_entry;
            Container best = null;
            float bestDistance = float.MaxValue;
            foreach (var chest in m_chests)
            {
                if (chest == null || chest.IsInUse() || IsPenalised(ZdoOf(chest)) || !HasRoomFor(chest)) continue;
                float distance = Vector3.Distance(transform.position, chest.transform.position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = chest;
            }
            return best;
        }

        /// <summary>
        /// True as soon as one carried item could take one more unit in the chest, even if the rest
        /// would not fit.
        /// </summary>
        bool HasRoomFor(Container chest)
        {
            Inventory inv = chest != null ? chest.GetInventory() : null;
            if (inv == null || ObjectDB.instance == null) return false;
            foreach (var load in m_payload)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(load.Name);
                if (prefab != null && inv.CanAddItem(prefab, 1)) return true;
            }
            return false;
        }

        /// <summary>
        /// A station takes fuel only while it wants some, but takes material whenever Accepts
        /// allows it.
        /// </summary>
        bool AcceptsAnything(ButlerStation station)
        {
            foreach (var load in m_payload)
            {
                if (station.Accepts(load.Name)) return true;
                if (load.Name == station.FuelPrefab && station.FuelWanted > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Merges into an existing entry of the same name. Empty names and non-positive counts are
        /// ignored.
        /// </summary>
        void AddToPayload(string name, int count)
        {
            if (string.IsNullOrEmpty(name) || count <= 0) return;
            foreach (var load in m_payload)
            {
                if (load.Name != name) continue;
                load.Count += count;
                WritePayload();
                return;
            }
            m_payload.Add(new Load { Name = name, Count = count });
            WritePayload();
        }

        /// <summary>
        /// The total number of items carried across all entries.
        /// </summary>
        int PayloadCount()
        {
            int total = 0;
            foreach (var load in m_payload) total += load.Count;
            return total;
        }

        /// <summary>
        /// For example, one entry of 12 Wood reads "12x Wood", and two entries totalling 30 read
        /// "30 items".
        /// </summary>
        string Describe()
        {
            if (m_payload.Count == 0) return "nothing";
            if (m_payload.Count == 1) return m_payload[0].Count + "x " + m_payload[0].Name;
            return PayloadCount() + " items";
        }

        /// <summary>
        /// Writes "Name:count" pairs joined by semicolons. Entries at zero are left out, and an
        /// empty payload writes an empty string.
        /// </summary>
        void WritePayload()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            var sb = new StringBuilder();
            foreach (var load in m_payload)
            {
                if (load.Count <= 0) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(load.Name).Append(':').Append(load.Count);
            }
            m_nview.GetZDO().Set(KeyLoad, sb.ToString());
        }

        /// <summary>
        /// Splits at the last colon, so a name containing a colon still parses. Entries without a
        /// name, or without a positive count, are dropped.
        /// </summary>
        void ReadPayload()
        {
            m_payload.Clear();
            if (m_nview == null || !m_nview.IsValid()) return;
            string text = m_nview.GetZDO().GetString(KeyLoad, "");
            if (string.IsNullOrEmpty(text)) return;
            foreach (string entry in text.Split(';'))
            {
                if (string.IsNullOrEmpty(entry)) continue;
                int colon = entry.LastIndexOf(':');
                int count;
                if (colon > 0 && int.TryParse(entry.Substring(colon + 1), out count) && count > 0)
                    m_payload.Add(new Load { Name = entry.Substring(0, colon), Count = count });
            }
        }

        #endregion

        #region Lookups and penalties

        /// <summary>
        /// ZDOID.None for a missing component or an invalid network object. Callers treat None as
        /// "no target".
        /// </summary>
        static ZDOID ZdoOf(Component component)
        {
            ZNetView nview = component != null ? component.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return ZDOID.None;
            return nview.GetZDO().m_uid;
        }

        /// <summary>
        /// Only finds chests that are loaded as instances in the scene.
        /// </summary>
        Container ContainerById(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject instance = ZNetScene.instance.FindInstance(id);
            if (instance == null) return null;
            return instance.GetComponent<Container>();
        }

        /// <summary>
        /// Looks in the last scan's stations first, then among loaded instances.
        /// </summary>
        ButlerStation StationById(ZDOID id)
        {
            foreach (var station in m_stations)
                if (station.Id == id) return station;
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject instance = ZNetScene.instance.FindInstance(id);
            if (instance == null) return null;
            return ButlerStation.From(instance);
        }

        /// <summary>
        /// Always resets the penalty to a full 180 s from now, even if one is already running.
        /// </summary>
        void Penalise(ZDOID id)
        {
            if (id == ZDOID.None) return;
            m_penalties[id] = UnityEngine.Time.time + PenaltySeconds;
        }

        // A short penalty, which never shortens a longer one already running.
        void PenaliseShort(ZDOID id)
        {
            // For example, with 150 s left on a long penalty, the 20 s one is ignored. With 5 s
            // left, it is raised to 20 s.
            if (id == ZDOID.None) return;
            float until = UnityEngine.Time.time + ShortPenaltySeconds;
            float current;
            if (m_penalties.TryGetValue(id, out current) && current > until) return;
            m_penalties[id] = until;
        }

        /// <summary>
        /// A penalty past its time no longer counts, even before ExpirePenalties removes it.
        /// </summary>
        bool IsPenalised(ZDOID id)
        {
            float until;
            return m_penalties.TryGetValue(id, out until) && UnityEngine.Time.time < until;
        }

        /// <summary>
        /// Collects expired keys first, because entries cannot be removed while the dictionary is
        /// being enumerated.
        /// </summary>
        void ExpirePenalties()
        {
            if (m_penalties.Count == 0) return;
            List<ZDOID> expired = null;
            foreach (var penalty in m_penalties)
            {
                if (UnityEngine.Time.time < penalty.Value) continue;
                if (expired == null) expired = new List<ZDOID>();
                expired.Add(penalty.Key);
            }
            if (expired == null) return;
            foreach (var id in expired) m_penalties.Remove(id);
        }

        // How long a station has been waiting for material, from the first time it was seen waiting.
        float NoteIdle(ZDOID id)
        {
            // The first call for a station records now and returns zero. Later calls return the
            // seconds since that first call, until PlanLoad removes the entry.
            float since;
            if (!m_idleSince.TryGetValue(id, out since))
            {
                m_idleSince[id] = UnityEngine.Time.time;
                return 0f;
            }
            return UnityEngine.Time.time - since;
        }

        #endregion

        /// <summary>
        /// A reference type, so delivery and farming can lower Count in place while iterating over
        /// the payload.
        /// </summary>
        class Load
        {
            public string Name;
            public int Count;
        }

        /// <summary>
        /// Target is what the drone acts on when it arrives, and Claim is what other drones are
        /// kept away from. The two differ for loading and sorting.
        /// </summary>
        class Job
        {
            public string Kind;
            public ZDOID Target;
            public Vector3 Point;
            public bool Hurry;
            public string Label;
            public ZDOID Claim;
        }
    }
}

/*
 * Makes the grafvaettir's brain, which takes over MonsterAI.UpdateAI through a prefix at the end
 * of the file. Tick reads centre, radius and lifetime from the ZDO that Assign wrote, and once the
 * lifetime has passed the owner destroys the creature. Otherwise it picks the nearest live deposit
 * near the centre whose prefab name contains a configured entry, flies to the closest point of its
 * colliders and strikes once a second. Strike sets the static striking field around the deposit's
 * own Damage. The Damage and handler patches use it to fill lastHit and set rpcRan, and when no
 * handler ran and this side owns the deposit, the handler is called directly. DebugReport prints
 * every miner in All.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    /// <summary>
    /// The grafvaettir's brain. It runs in place of MonsterAI.UpdateAI, flies to the
    /// nearest listed deposit within its radius of a centre and strikes it with pickaxe
    /// damage once a second until its time runs out. The patches below record what each
    /// strike did, for DebugReport.
    /// </summary>
    public class AlfarMiner : MonoBehaviour
    {
        /// <summary>
        /// These defaults hold only until Assign sets the values or Load reads them from the ZDO.
        /// </summary>
        public Vector3 Centre;
        public float Radius = 12f;
        public float LiveSeconds = 120f;

        /// <summary>Stored on the grafvaettir's own ZDO.</summary>
        private static readonly int CentreKey = "rov_graf_centre".GetStableHashCode();
        private static readonly int RadiusKey = "rov_graf_radius".GetStableHashCode();
        private static readonly int LifeKey   = "rov_graf_life".GetStableHashCode();
        private static readonly int BornKey   = "rov_graf_born".GetStableHashCode();

        /// <summary>
        /// A strike happens within this distance of the nearest point on the deposit's colliders;
        /// beyond it the miner keeps flying.
        /// </summary>
        private const float Reach = 4f;

        /// <summary>
        /// False until Assign runs or Tick first calls Load, so Load runs at most once and never
        /// overwrites values Assign has set.
        /// </summary>
        private bool loaded;
        private double bornAt;
        /// <summary>
        /// Uses local Time.time, unlike the lifetime, which is measured with Now.
        /// </summary>
        private float nextStrike;
        private Component target;
        private int strikes;
        /// <summary>
        /// Stays -1 in the report until Tick first measures a distance.
        /// </summary>
        private float lastDistance = -1f;
        private string lastHit = "none";

        /// <summary>Every enabled miner, read by DebugReport.</summary>
        public static readonly List<AlfarMiner> All = new List<AlfarMiner>();
        /// <summary>
        /// The Contains check keeps a miner from being listed twice if it is enabled more than
        /// once.
        /// </summary>
        private void OnEnable()  { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <summary>The network time, or the local clock when there is no network.</summary>
        private static double Now
        {
            get
            {
                // The network time lets the ZDO's birth time mean the same on every peer.
                // Time.time is the fallback when no ZNet exists.
                return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            }
        }

        /// <summary>
        /// Sets the work area and lifetime and starts the clock now. Setting loaded stops Tick's
        /// Load from replacing these values, and the ZDO copy lets an instance that never ran
        /// Assign recover them.
        /// </summary>
        public void Assign(Vector3 centre, float radius, float liveSeconds)
        {
            Centre = centre;
            Radius = radius;
            LiveSeconds = liveSeconds;

            bornAt = Now;
            loaded = true;

            ZNetView view = GetComponent<ZNetView>();
            // Without a valid view the values are kept only on this object.
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            zdo.Set(CentreKey, centre);
            zdo.Set(RadiusKey, radius);
            zdo.Set(LifeKey, liveSeconds);
            // The birth time is stored as whole milliseconds: a bornAt of 1234.5678 s is stored as
            // 1234567 and read back by Load as 1234.567. Zero is reserved to mean that Assign
            // never ran.
            zdo.Set(BornKey, (long)(bornAt * 1000.0));
        }

        /// <summary>
        /// Reads the values Assign stored on the ZDO; without them the miner works where
        /// it stands, from now.
        /// </summary>
        private void Load()
        {
            loaded = true;
            ZNetView view = GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A missing view or key gives 0, the same as no Assign, so the miner uses its own
            // position and starts its clock now.
            long born = zdo != null ? zdo.GetLong(BornKey, 0L) : 0L;
            if (born == 0L) // Assign has not run here.
            {
                Centre = transform.position;
                bornAt = Now;
                return;
            }
            // Each value falls back to the current position or the field's default when its key is
            // absent.
            Centre = zdo.GetVec3(CentreKey, transform.position);
            Radius = zdo.GetFloat(RadiusKey, Radius);
            LiveSeconds = zdo.GetFloat(LifeKey, LiveSeconds);
            bornAt = born / 1000.0;
        }

        /// <summary>
        /// One frame of work. When its time is up the owner destroys it; otherwise it
        /// flies to its deposit and strikes it once a second.
        /// </summary>
        public bool Tick(MonsterAI ai, float dt)
        {
            // The first Tick on an instance that never ran Assign fills the fields from its ZDO.
            if (!loaded) Load();

            // Uses the same clock as bornAt. Born at 100 with LiveSeconds 120, for example, the
            // miner is done at Now = 220.
            if (Now - bornAt >= LiveSeconds)
            {
                ZNetView view = GetComponent<ZNetView>();
                // Only the owner destroys the miner. On every other peer Tick returns without
                // moving or striking.
                if (view != null && view.IsValid() && view.IsOwner()) ZNetScene.instance.Destroy(gameObject);
                return true;
            }

            // Searches again when there is no target, or when it was deactivated, or when its
            // ZNetView is no longer valid.
            if (target == null || !target.gameObject.activeInHierarchy || !Live(target)) target = FindDeposit();

            // Measured to the nearest part of the deposit rather than to its root's position.
            Vector3 point = Vector3.zero;
            Collider area = null;
            if (target != null) area = NearestArea(target, out point);

            // Having no deposit, or a deposit with no enabled collider, clears the target and
            // stops the miner, so the next Tick searches again.
            if (area == null) { target = null; ai.StopMoving(); return true; }

            float distance = Vector3.Distance(transform.position, point);
            lastDistance = distance;
            // Measured from the miner to the closest point of the collider bounds. With Reach 4, a
            // miner 6 away flies and one 3 away strikes.
            if (distance > Reach)
            {
                // BaseAI.MoveTo is found by reflection. If it is not found, the miner never moves
                // and only strikes deposits already within reach.
                if (MoveToMethod != null)
                    MoveToMethod.Invoke(ai, new object[] { dt, point + Vector3.up * 1.5f, 2f, true });
                return true;
            }

            ai.StopMoving();
            // Every strike pushes nextStrike one second ahead, so this check limits strikes to one
            // a second.
            if (Time.time < nextStrike) return true;
            nextStrike = Time.time + 1f;
            Strike(target, area, point);
            strikes++;
            return true;
        }

        /// <summary>
        /// The deposit names from the setting, comma-separated. The array is cached
        /// against the string that built it.
        /// </summary>
        private static string[] names;
        /// <summary>
        /// The setting string that names was built from; when the config value changes, the array
        /// is rebuilt on the next read.
        /// </summary>
        private static string namesSource;
        private static string[] Deposits
        {
            get
            {
                string setting = AlfarNexusConfig.MinerDeposits.Value;
                if (names == null || namesSource != setting)
                {
                    namesSource = setting;
                    // Empty entries such as those from ",," are dropped. Spaces around names are
                    // kept here and trimmed in IsPrecious.
                    names = setting.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
                return names;
            }
        }

        private static bool IsPrecious(string prefabName)
        {
            foreach (string entry in Deposits)
                if (entry.Trim().Length > 0 && prefabName.IndexOf(entry.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private Component FindDeposit()
        {
            Component best = null;
            float bestDistance = float.MaxValue;
            // All layers are searched and trigger colliders are ignored. A deposit reached through
            // several colliders is simply checked again each time.
            foreach (Collider collider in Physics.OverlapSphere(Centre, Radius, ~0, QueryTriggerInteraction.Ignore))
            {
                Component deposit = DepositOf(collider);
                if (deposit == null || !Live(deposit) || !IsPrecious(DepositName(deposit))) continue;
                // Candidates are ranked by distance from the miner to the deposit's root position,
                // not from the centre; Tick then measures to the nearest collider.
                float d = Vector3.Distance(transform.position, deposit.transform.position);
                if (d < bestDistance) { best = deposit; bestDistance = d; }
            }
            return best;
        }

        /// <summary>
        /// The deposit's enabled collider nearest the miner, and the point on its bounds
        /// closest to it.
        /// </summary>
        private Collider NearestArea(Component deposit, out Vector3 point)
        {
            point = Vector3.zero;
            MineRock rock = deposit as MineRock;
            // A MineRock keeps its hit areas under m_areaRoot; any other deposit uses its own
            // hierarchy.
            GameObject root = rock != null && rock.m_areaRoot != null ? rock.m_areaRoot : deposit.gameObject;
            Collider best = null;
            float bestDistance = float.MaxValue;
            // Without the includeInactive argument, colliders on inactive children are not
            // returned, and disabled ones are skipped below.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled) continue;
                // ClosestPoint on the axis-aligned bounds gives the miner's own position when it
                // is inside the box, so the distance is then 0.
                Vector3 p = collider.bounds.ClosestPoint(transform.position);
                float d = Vector3.Distance(transform.position, p);
                if (d < bestDistance) { best = collider; bestDistance = d; point = p; }
            }
            return best;
        }

        /// <summary>
        /// Found once at load by signature: a float, a Vector3, a float and a bool.
        /// </summary>
        private static readonly MethodInfo MoveToMethod =
            AccessTools.Method(typeof(BaseAI), "MoveTo",
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        /// <summary>
        /// These handles are null if the member is not found. StrikeDirect checks them before each
        /// use, and a missing one falls through to "no handler".
        /// </summary>
        private static readonly MethodInfo DestructibleRpc =
            AccessTools.Method(typeof(Destructible), "RPC_Damage");
        private static readonly MethodInfo MineRockRpc =
            AccessTools.Method(typeof(MineRock), "RPC_Hit");
        private static readonly MethodInfo MineRockArea =
            AccessTools.Method(typeof(MineRock), "GetAreaIndex");
        private static readonly MethodInfo MineRock5Rpc =
            AccessTools.Method(typeof(MineRock5), "RPC_Damage");
        private static readonly MethodInfo MineRock5Area =
            AccessTools.Method(typeof(MineRock5), "GetAreaIndex");
        /// <summary>
        /// Read only to print the routed-RPC m_id in the report.
        /// </summary>
        private static readonly FieldInfo RpcIdField =
            AccessTools.Field(typeof(ZRoutedRpc), "m_id");
        private static readonly FieldInfo FirstFrameField =
            AccessTools.Field(typeof(Destructible), "m_firstFrame");

        /// <summary>The miner whose strike is running right now, for the patches.</summary>
        private static AlfarMiner striking;
        /// <summary>
        /// Set by Record when a handler patch runs for the miner that is striking. Strike clears it
        /// before Damage and reads it afterwards.
        /// </summary>
        private static bool rpcRan;

        /// <summary>
        /// Strikes the deposit through its own Damage. When that did not reach the
        /// deposit's RPC handler and this side owns the deposit, the handler is called
        /// directly.
        /// </summary>
        private void Strike(Component deposit, Collider area, Vector3 point)
        {
            // Deposits that do not implement IDestructible are only noted in lastHit and never
            // struck.
            IDestructible destructible = deposit as IDestructible;
            if (destructible == null) { lastHit = deposit.GetType().Name + " is not IDestructible"; return; }

            var hit = new HitData();
            // Only pickaxe damage is set, from MinerDamage. The report shows the tier of 100 next
            // to the deposit's m_minToolTier.
            hit.m_damage.m_pickaxe = AlfarNexusConfig.MinerDamage.Value;
            hit.m_toolTier = 100;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_hitCollider = area;
            hit.m_point = point;
            // Points from the miner toward the centre of the hit collider's bounds.
            hit.m_dir = (area.bounds.center - transform.position).normalized;
            // The attacker lets MinerOf find this miner from the HitData alone when striking is
            // null.
            hit.SetAttacker(GetComponent<Character>());

            // This default stays only if none of the patches ran. RecordEntry replaces it when
            // Damage is entered, and Record does so when a handler runs.
            lastHit = "Damage not entered";
            // Static state is read by the patches during Damage. The finally block clears it even
            // if Damage throws, so later hits from others are not credited to this miner.
            striking = this;
            rpcRan = false;
            try
            {
                destructible.Damage(hit);
                // Calls the handler directly only when no handler patch recorded a hit and this
                // side owns the deposit.
                if (!rpcRan && OwnsDeposit(deposit)) StrikeDirect(deposit, area, hit);
            }
            finally
            {
                striking = null;
            }
        }

        private static bool OwnsDeposit(Component deposit)
        {
            ZNetView view = deposit.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>Calls the deposit type's RPC handler directly with this session as sender.</summary>
        private void StrikeDirect(Component deposit, Collider area, HitData hit)
        {
            // The local session ID is passed as the sender argument of the handler.
            long session = ZDOMan.GetSessionID();
            // Keeps the note that Damage left, so both stages appear in the final lastHit.
            string before = lastHit;
            try
            {
                if (deposit is Destructible && DestructibleRpc != null)
                {
                    DestructibleRpc.Invoke(deposit, new object[] { session, hit });
                }
                else if (deposit is MineRock && MineRockRpc != null && MineRockArea != null)
                {
                    // A negative index means the collider is not one of this rock's areas, and the
                    // call is not made.
                    int index = (int)MineRockArea.Invoke(deposit, new object[] { area });
                    if (index < 0) { lastHit = "direct: collider is not a MineRock area"; return; }
                    MineRockRpc.Invoke(deposit, new object[] { session, hit, index });
                }
                else if (deposit is MineRock5 && MineRock5Rpc != null && MineRock5Area != null)
                {
                    int index = (int)MineRock5Area.Invoke(deposit, new object[] { area });
                    if (index < 0) { lastHit = "direct: collider is not a MineRock5 area"; return; }
                    MineRock5Rpc.Invoke(deposit, new object[] { session, hit, index });
                }
                else
                {
                    lastHit = "direct: no handler for " + deposit.GetType().Name;
                    return;
                }
                // Here lastHit holds whatever Record wrote during the direct call, giving for
                // example "direct, Destructible hp 50->40 ... | before: Damage entered ...".
                lastHit = "direct, " + lastHit + " | before: " + before;
            }
            catch (Exception ex)
            {
                // MethodInfo.Invoke wraps what the handler throws in a TargetInvocationException,
                // so the inner exception is the one reported.
                Exception root = ex.InnerException ?? ex;
                lastHit = $"direct failed: {root.GetType().Name}: {root.Message}";
                Logger.LogWarning($"[Alfar] Grafvaettir direct hit failed: {root}");
            }
        }

        /// <summary>
        /// A deposit counts as live while its ZNetView exists and is valid.
        /// </summary>
        private static bool Live(Component deposit)
        {
            ZNetView view = deposit.GetComponent<ZNetView>();
            return view != null && view.IsValid();
        }

        private static string DepositName(Component deposit)
        {
            ZNetView view = deposit.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null)
            {
                // The name comes from the ZDO's prefab hash looked up in ZNetScene. When that
                // fails, the object's prefab name from Utils is used.
                GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
                if (prefab != null) return prefab.name;
            }
            return Utils.GetPrefabName(deposit.gameObject);
        }

        /// <summary>The deposit a collider belongs to, found on the collider or its parents.</summary>
        private static Component DepositOf(Collider collider)
        {
            // The types are tried in order MineRock5, MineRock, Destructible, each searching the
            // collider and its parents, and the first one found is used.
            Component deposit = collider.GetComponentInParent<MineRock5>();
            if (deposit == null) deposit = collider.GetComponentInParent<MineRock>();
            if (deposit == null) deposit = collider.GetComponentInParent<Destructible>();
            return deposit;
        }

        private static AlfarMiner MinerOf(HitData hit)
        {
            // During a strike the striking miner is used. Otherwise the miner is found from the
            // hit's attacker, and a hit from anyone else gives null.
            if (striking != null) return striking;
            Character attacker = hit != null ? hit.GetAttacker() : null;
            return attacker != null ? attacker.GetComponent<AlfarMiner>() : null;
        }

        /// <summary>Notes on the striking miner that the deposit's Damage was entered.</summary>
        private static void RecordEntry(Component deposit, string extra)
        {
            // Does nothing outside a strike, so Damage calls made by anything else are not
            // recorded.
            if (striking == null) return;
            ZNetView view = deposit.GetComponent<ZNetView>();
            bool valid = view != null && view.IsValid();
            // The owner is shown as -1 when the deposit's view is invalid.
            long owner = valid ? view.GetZDO().GetOwner() : -1L;
            long session = ZDOMan.GetSessionID();
            Character attacker = striking.GetComponent<Character>();
            object rpcId = RpcIdField != null && ZRoutedRpc.instance != null ? RpcIdField.GetValue(ZRoutedRpc.instance) : null;
            // The text ends in "no RPC", and Record overwrites the whole of it if a handler runs
            // for the hit.
            striking.lastHit = $"Damage entered{extra} valid={valid} owner={owner} session={session} rpcId={rpcId} " +
                "attackerZdo=" + (attacker != null ? attacker.GetZDOID().ToString() : "none") + ", no RPC";
        }

        private static void Record(HitData hit, string kind, float before, float after, int minTier)
        {
            AlfarMiner miner = MinerOf(hit);
            if (miner == null) return;
            // Only a hit during the current strike sets rpcRan; hits found through the attacker
            // alone only update that miner's text.
            if (miner == striking) rpcRan = true;
            // Produces text such as "Destructible hp 50->40 dmg 10 pick 10 tier 100/2", with -1
            // standing for a health that was not read.
            miner.lastHit = $"{kind} hp {before:0.#}->{after:0.#} dmg {hit.GetTotalDamage():0.#} " +
                $"pick {hit.m_damage.m_pickaxe:0.#} tier {hit.m_toolTier}/{minTier}";
        }

        /// <summary>
        /// Logs and shows the player what they are looking at and the state of every miner.
        /// </summary>
        public static void DebugReport(Player player)
        {
            var lines = new List<string>();
            // The ray starts from the game camera, or from the player's transform when there is no
            // camera.
            Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            RaycastHit look;
            // The ray reaches 50 on all layers and ignores trigger colliders.
            if (Physics.Raycast(eye.position, eye.forward, out look, 50f, ~0, QueryTriggerInteraction.Ignore))
            {
                Component deposit = DepositOf(look.collider);
                string lookName = deposit != null
                    ? DepositName(deposit)
                    : Utils.GetPrefabName(look.collider.transform.root.gameObject);
                lines.Add($"[RoV graf] look: {look.collider.name} on {lookName} " +
                    (deposit != null ? $"{deposit.GetType().Name} listed={IsPrecious(lookName)}" : "not a deposit"));
            }
            else
            {
                lines.Add("[RoV graf] look: nothing within 50m");
            }

            foreach (AlfarMiner miner in All)
            {
                if (miner == null) continue;
                // Each miner's values come from its last Tick. Age uses the same clock as Tick, so
                // it can be compared directly with LiveSeconds.
                string targetName = miner.target != null ? DepositName(miner.target) : "none";
                lines.Add($"[RoV graf] miner {Vector3.Distance(miner.transform.position, player.transform.position):0}m away: " +
                    $"target {targetName} dist {miner.lastDistance:0.0} strikes {miner.strikes} " +
                    $"age {Now - miner.bornAt:0}s centre {miner.Centre} r {miner.Radius:0} | last hit: {miner.lastHit}");
            }

            foreach (string line in lines)
            {
                Debug.Log(line);
                // Each line also goes to the player's top-left messages.
                player.Message(MessageHud.MessageType.TopLeft, line, 0, null, false);
            }
        }

        [HarmonyPatch(typeof(Destructible), "Damage")]
        public static class Alfar_Miner_DestructibleEnter_Patch
        {
            public static void Prefix(Destructible __instance)
            {
                // The private m_firstFrame is read by reflection and shown as null when the field
                // is not found.
                object firstFrame = FirstFrameField != null ? FirstFrameField.GetValue(__instance) : null;
                RecordEntry(__instance, $" firstFrame={firstFrame}");
            }
        }

        [HarmonyPatch(typeof(MineRock), "Damage")]
        public static class Alfar_Miner_MineRockEnter_Patch
        {
            public static void Prefix(MineRock __instance) { RecordEntry(__instance, ""); }
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        public static class Alfar_Miner_MineRock5Enter_Patch
        {
            public static void Prefix(MineRock5 __instance) { RecordEntry(__instance, ""); }
        }

        /// <summary>Records a miner's hit on a Destructible with its health before and after.</summary>
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        public static class Alfar_Miner_DestructibleHit_Patch
        {
            private static float Health(Destructible destructible)
            {
                ZNetView view = destructible.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return -1f;
                // Reads the health stored on the ZDO, falling back to the component's m_health
                // when none is stored; -1 means the view is invalid.
                return view.GetZDO().GetFloat(ZDOVars.s_health, destructible.m_health);
            }

            public static void Prefix(Destructible __instance, HitData hit, out float __state)
            {
                // Harmony passes __state from this prefix to the postfix, so the health before the
                // hit is paired with the health after it. It is -1 for hits that are not a
                // miner's.
                __state = MinerOf(hit) != null ? Health(__instance) : -1f;
            }

            public static void Postfix(Destructible __instance, HitData hit, float __state)
            {
                if (MinerOf(hit) == null) return;
                Record(hit, "Destructible", __state, Health(__instance), __instance.m_minToolTier);
            }
        }

        /// <summary>Records a miner's hit on a MineRock area with its health before and after.</summary>
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        public static class Alfar_Miner_MineRockHit_Patch
        {
            private static float Health(MineRock rock, int area)
            {
                ZNetView view = rock.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return -1f;
                // Each area's health is stored under "Health" plus its index, for example
                // "Health3", with the rock's GetHealth as the default.
                return view.GetZDO().GetFloat("Health" + area.ToString(), rock.GetHealth());
            }

            public static void Prefix(MineRock __instance, HitData hit, int hitAreaIndex, out float __state)
            {
                __state = MinerOf(hit) != null ? Health(__instance, hitAreaIndex) : -1f;
            }

            public static void Postfix(MineRock __instance, HitData hit, int hitAreaIndex, float __state)
            {
                if (MinerOf(hit) == null) return;
                Record(hit, $"MineRock area {hitAreaIndex}", __state, Health(__instance, hitAreaIndex), __instance.m_minToolTier);
            }
        }

        /// <summary>Records whether a miner's hit damaged a MineRock5 area.</summary>
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        public static class Alfar_Miner_MineRock5Hit_Patch
        {
            /// <summary>
            /// DamageArea's result says whether the area took damage. No health is read, so both
            /// values are -1.
            /// </summary>
            public static void Postfix(MineRock5 __instance, int hitAreaIndex, HitData hit, bool __result)
            {
                if (MinerOf(hit) == null) return;
                Record(hit, $"MineRock5 area {hitAreaIndex} damaged={__result}", -1f, -1f, __instance.m_minToolTier);
            }
        }

        /// <summary>A grafvaettir's Tick replaces MonsterAI.UpdateAI entirely.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        public static class Alfar_Miner_UpdateAI_Patch
        {
            /// <summary>
            /// Creatures without an AlfarMiner return true and are left to the original UpdateAI.
            /// For a miner, Tick does all the frame's work and its result is returned.
            /// </summary>
            public static bool Prefix(MonsterAI __instance, float __0, ref bool __result)
            {
                if (__instance == null) return true;
                AlfarMiner miner = __instance.GetComponent<AlfarMiner>();
                if (miner == null) return true;
                __result = miner.Tick(__instance, __0);
                return false;
            }
        }
    }
}

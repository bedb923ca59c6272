/*
 * Registers networked clones of four creatures that a hive can hatch. It spawns them on a clear
 * ring around the hive, at a level set by stars kept on the hive's ZDO, and tracks eggs that build
 * up over world time on a nest's ZDO. It also prices the Sverm carapace's armour and eitr
 * regeneration and the claws' unarmed damage from reference items in ObjectDB, caching each value
 * once read. The claws item is cloned and registered, kept in the local Sverm player's inventory
 * and right hand by Maintain, and guarded by three Harmony patches. Register reads source
 * creatures from Jotunn's prefab cache, and Hatch later finds the clones in ZNetScene by the same
 * PrefabName.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    /// <summary>
    /// The four things a Hive Keeper raises, and how they are registered and hatched.
    /// </summary>
    public static class SvermBrood
    {
        /// <summary>
        /// Put in front of Source to form each clone's prefab name, so the seeker becomes
        /// "SvermTroop_Seeker". RaisedThrall.m_kind and CountAlive both use that full name.
        /// </summary>
        public const string PrefabPrefix = "SvermTroop_";

        /// <summary>
        /// Clearance off the hive, so a hatchling is not born inside it.
        /// </summary>
        private const float SpawnClearance = 2.5f;

        /// <summary>
        /// Everything a Hive Keeper raises, ordered by where it sits in the ladder.
        /// </summary>
        public static readonly List<Kind> Roster = new List<Kind>
        {
            new Kind
            {
                // Id picks the config cap in CapOf. Source names both the creature to clone and
                // the suffix of the clone's name. Gjall alone overrides SpawnHeight, so it appears
                // 10 units above the ring's ground rather than the default 0.5.
                Id = "brood", Display = "$rov_troop_sverm_brood", Source = "SeekerBrood", Icon = "TrophySeeker",
                Price = 100f, Stage = 1, Cooldown = 60f,
            },
            new Kind
            {
                Id = "seeker", Display = "$rov_troop_sverm_seeker", Source = "Seeker", Icon = "TrophySeeker",
                Price = 250f, Stage = 2, Cooldown = 150f,
            },
            new Kind
            {
                Id = "soldier", Display = "$rov_troop_sverm_soldier", Source = "SeekerBrute", Icon = "TrophySeekerBrute",
                Price = 500f, Stage = 3, Cooldown = 300f,
            },
            new Kind
            {
                Id = "gjall", Display = "$rov_troop_sverm_gjall", Source = "Gjall", Icon = "TrophyGjall",
                Price = 1000f, Stage = 4, Cooldown = 600f, SpawnHeight = 10f,
            },
        };

        /// <summary>
        /// One hatchable kind. PrefabName and Cap are worked out again on every read and are not
        /// stored.
        /// </summary>
        public class Kind
        {
            public string Id;
            public string Display;
            public string Source;
            public string Icon;
            public float Price;
            public int Stage;
            public float Cooldown;

            /// <summary>
            /// Source must differ across the roster. Two kinds with the same Source would share one
            /// prefab name, and CountAlive would count them as one kind.
            /// </summary>
            public string PrefabName => PrefabPrefix + Source;

            /// <summary>
            /// Read live from config on each access, so a changed cap applies without registering
            /// again. An Id that is not on the roster gives 0.
            /// </summary>
            public int Cap => CapOf(Id);

            /// <summary>
            /// Height above the ground at which this kind is spawned.
            /// </summary>
            public float SpawnHeight = 0.5f;
        }

        /// <summary>
        /// Maps the four roster ids to their SvermConfigManagement values. Any other id, including
        /// null, falls through the switch to 0.
        /// </summary>
        private static int CapOf(string id)
        {
            switch (id)
            {
                case "brood": return SvermConfigManagement.Brood;
                case "seeker": return SvermConfigManagement.Seeker;
                case "soldier": return SvermConfigManagement.Soldier;
                case "gjall": return SvermConfigManagement.Gjall;
            }
            return 0;
        }

        /// <summary>
        /// Clones each source creature and registers the clone so ZNetScene can spawn it.
        /// </summary>
        public static void Register()
        {
            // Each kind is registered on its own, so a source that is missing skips only that rung
            // and leaves the others in place.
            foreach (Kind kind in Roster)
            {
                RegisterOne(kind);
            }
        }

        private static void RegisterOne(Kind kind)
        {
            // Jotunn's cache returns null when the vanilla creature is not loaded yet. Nothing is
            // then registered for that kind.
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(kind.Source);
            if (source == null)
            {
                Logger.LogWarning("[Sverm] No '" + kind.Source + "' to build the " + kind.Display + " from; that rung of the roster is missing.");
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(kind.PrefabName, source);
            if (clone == null)
            {
                return;
            }

            // Setting the random move range to the leash range keeps idle wandering within that
            // distance.
            BaseAI baseAi = clone.GetComponent<BaseAI>();
            if (baseAi != null)
            {
                baseAi.m_randomMoveRange = SvermConfig.TroopLeashRange;
            }

            MonsterAI monsterAi = clone.GetComponent<MonsterAI>();
            if (monsterAi != null)
            {
                // Alert and chase distance share one value, so a troop notices and pursues targets
                // only within the same radius.
                monsterAi.m_alertRange = SvermConfig.TroopAlertRange;
                monsterAi.m_maxChaseDistance = SvermConfig.TroopAlertRange;
            }

            // Raised troops drop no loot.
            foreach (CharacterDrop drop in clone.GetComponentsInChildren<CharacterDrop>(true))
            {
                if (drop != null)
                {
                    // DestroyImmediate removes the component at once, so the prefab registered a
                    // few lines below carries no CharacterDrop. Passing true also reaches inactive
                    // children.
                    Object.DestroyImmediate(drop);
                }
            }

            RaisedThrall thrall = clone.AddComponent<RaisedThrall>();
            // CountAlive compares this stored name with the kind's PrefabName to tell the kinds
            // apart.
            thrall.m_kind = kind.PrefabName;
            thrall.m_commandingRace = "Sverm";
            thrall.m_maxFollowers = -1;
            thrall.m_witherSeconds = SvermConfig.TroopWitherSeconds;
            thrall.m_homeCheckRange = SvermConfig.TroopHomeCheckRange;
            thrall.m_refusalMessage = "$rov_msg_thrall_refusal_sverm";

            clone.AddComponent<SkeletonSentryBehaviour>();

            // The prefab is added only after every edit, so each spawned copy inherits the leash,
            // the AI ranges and the thrall settings.
            PrefabManager.Instance.AddPrefab(clone);
            Logger.LogInfo("[Sverm] Registered '" + kind.PrefabName + "' for the " + kind.Display + ".");
        }

        /// <summary>
        /// How many of this kind are currently bound to the hive.
        /// </summary>
        public static int CountAlive(SvermHiveBehaviour hive, Kind kind)
        {
            if (hive == null || kind == null)
            {
                return 0;
            }

            int count = 0;
            // Thralls are looked up by the hive's position, the same key that Hatch passes to
            // Bind. Entries that are null or of another kind are skipped.
            foreach (RaisedThrall thrall in RaisedThrall.BoundTo(hive.transform.position))
            {
                if (thrall != null && thrall.Kind == kind.PrefabName)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Spawns one of this kind beside the hive, levelled by the hive's stars and bound to it.
        /// </summary>
        public static bool Hatch(SvermHiveBehaviour hive, Kind kind)
        {
            if (hive == null || kind == null)
            {
                return false;
            }

            // Before a scene exists, or if Register could not build this kind, the lookup yields
            // null and nothing hatches.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind.PrefabName) : null;
            if (prefab == null)
            {
                Logger.LogWarning("[Sverm] No '" + kind.PrefabName + "' in ZNetScene; the " + kind.Display + " could not be hatched.");
                return false;
            }

            Vector3 spot = SpawnSpot(hive, kind);
            // The integer overload of Random.Range excludes its maximum, so the yaw is a whole
            // number of degrees from 0 to 359.
            GameObject spawned = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            if (spawned == null)
            {
                return false;
            }

            Character character = spawned.GetComponent<Character>();
            if (character != null)
            {
                // Of clamps stars to 0–2, so one star gives level 2 and two stars give level 3. At
                // zero stars SetLevel is skipped and the prefab's own level stays.
                int stars = SvermBroodStars.Of(hive.transform);
                if (stars > 0)
                {
                    character.SetLevel(1 + stars);
                }
            }

            RaisedThrall thrall = spawned.GetComponent<RaisedThrall>();
            if (thrall != null)
            {
                // Binding by position ties the hatchling to this hive for CountAlive and the other
                // RaisedThrall lookups.
                thrall.Bind(hive.transform.position);
            }

            // True means an instance was created, even when it has no Character or RaisedThrall to
            // set up.
            return true;
        }

        private static Vector3 SpawnSpot(SvermHiveBehaviour hive, Kind kind)
        {
            return SpawnSpot(hive, kind.SpawnHeight);
        }

        /// <summary>
        /// A free spot on a ring around the hive, tried at twelve angles from a random start.
        /// </summary>
        internal static Vector3 SpawnSpot(SvermHiveBehaviour hive, float height)
        {
            // Twelve tries 30° apart cover the full circle once. For example, a start of 100°
            // tries 100°, 130°, and so on up to 430°, which is 70°. Each try is dropped to ground
            // height and tested. The first clear point, lifted by height, is returned; if none is
            // clear, a fixed fallback is used.
            Vector3 centre = hive.transform.position;
            float radius = RingRadius(hive);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            float start = Random.Range(0f, 360f);

            for (int i = 0; i < 12; i++)
            {
                float angle = (start + i * 30f) * Mathf.Deg2Rad;
                Vector3 spot = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // Without a ZoneSystem the spot keeps the hive's own y.
                if (ZoneSystem.instance != null)
                {
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                }

                // The sphere has radius 1 and its centre sits 1.5 above the ground, so it spans
                // 0.5 to 2.5 above it. Terrain is not in the mask, which means only objects on the
                // listed layers block a spot.
                if (!Physics.CheckSphere(spot + Vector3.up * 1.5f, 1f, mask))
                {
                    return spot + Vector3.up * height;
                }
            }

            // The fallback lies at -radius along world z and is used without any clearance check.
            Vector3 fallback = centre + new Vector3(0f, 0f, -radius);
            if (ZoneSystem.instance != null)
            {
                fallback.y = ZoneSystem.instance.GetGroundHeight(fallback);
            }

            return fallback + Vector3.up * height;
        }

        /// <summary>
        /// The horizontal reach of the hive's visible meshes, clamped, plus clearance.
        /// </summary>
        internal static float RingRadius(SvermHiveBehaviour hive)
        {
            // For each mesh or skinned mesh renderer, including inactive ones, reach is the
            // farthest edge of its world bounds from the hive along x or z. For example, bounds
            // centred 1 m east with an x extent of 3 give 4, and so a radius of 4 + 2.5 = 6.5.
            // With no renderers, reach stays 0 and the radius is 2 + 2.5 = 4.5.
            Vector3 centre = hive.transform.position;
            float reach = 0f;
            foreach (Renderer renderer in hive.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                // Particle, line and other renderers are skipped, so effects do not widen the
                // ring.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                Bounds bounds = renderer.bounds;
                float extent = Mathf.Max(
                    Mathf.Abs(bounds.center.x - centre.x) + bounds.extents.x,
                    Mathf.Abs(bounds.center.z - centre.z) + bounds.extents.z);
                if (extent > reach)
                {
                    reach = extent;
                }
            }

            // The clamp keeps the ring between 2 and 20 before clearance is added. Huge bounds
            // therefore cap out at a radius of 22.5.
            return Mathf.Clamp(reach, 2f, 20f) + SpawnClearance;
        }
    }

    /// <summary>
    /// Eggs a nest accrues over world time, up to a cap that grows with the hive stage.
    /// </summary>
    public static class SvermBroodEggs
    {
        /// <summary>
        /// Both values live on the nest's ZDO: the stored egg count and the world second up to
        /// which laying has been counted.
        /// </summary>
        private const string EggKey = "RacesOfValheim_SvermEggs";
        private const string ClockKey = "RacesOfValheim_SvermEggAt";

        /// <summary>
        /// The cap rises one per hive stage. For example, a base of 3 at stage 2 allows 5 eggs.
        /// </summary>
        public static int Cap(Transform nest)
        {
            return SvermConfig.EggCapBase + SvermHiveStage.Of(nest);
        }

        /// <summary>
        /// A read-only tally that any client may run. It shows eggs laid since the clock without
        /// writing them back.
        /// </summary>
        public static int Count(Transform nest)
        {
            ZNetView view = View(nest);
            if (view == null)
            {
                return 0;
            }

            long clock;
            return Tally(view.GetZDO(), nest, out clock);
        }

        /// <summary>
        /// Only the owner writes. It folds the eggs laid into the stored count and moves the clock
        /// forward, so the remaining partial interval is kept and later tallies come out the same.
        /// </summary>
        public static void Settle(Transform nest)
        {
            ZNetView view = View(nest);
            if (view == null || !view.IsOwner())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            long clock;
            int eggs = Tally(zdo, nest, out clock);
            zdo.Set(EggKey, eggs);
            zdo.Set(ClockKey, clock);
        }

        /// <summary>
        /// Fails without writing when fewer eggs exist than asked for. With a valid view, taking
        /// zero succeeds and only settles the count.
        /// </summary>
        public static bool Take(Transform nest, int howMany)
        {
            ZNetView view = View(nest);
            if (view == null)
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            long clock;
            int eggs = Tally(zdo, nest, out clock);
            if (eggs < howMany)
            {
                return false;
            }

            if (!view.IsOwner())
            {
                // Ownership is claimed before the writes so that they happen on the owner's copy
                // of the ZDO.
                view.ClaimOwnership();
            }

            zdo.Set(EggKey, eggs - howMany);
            zdo.Set(ClockKey, clock);
            return true;
        }

        /// <summary>
        /// A first sighting, with a clock of 0 or less, starts the clock now and lays nothing.
        /// Otherwise one egg is laid per whole interval elapsed. For example, with interval 600,
        /// clock 1000, now 2500, 1 stored and cap 5: 2 eggs are laid, the total is 3, the clock
        /// moves to 2200, and the leftover 300 s counts toward the next egg.
        /// </summary>
        private static int Tally(ZDO zdo, Transform nest, out long clock)
        {
            long now = WorldSecond();
            int cap = Cap(nest);
            int stored = zdo.GetInt(EggKey, 0);
            clock = zdo.GetLong(ClockKey, 0L);
            if (clock <= 0L)
            {
                clock = now;
                return Mathf.Clamp(stored, 0, cap);
            }

            // The cast drops fractions of a second, so an interval under 1 becomes 0 and no eggs
            // are laid. A clock ahead of now lays none either.
            long interval = (long)SvermConfig.EggInterval;
            long elapsed = now - clock;
            long laid = elapsed > 0L && interval > 0L ? elapsed / interval : 0L;
            long total = stored + laid;
            // Once the cap is reached the clock resets to now. Time spent full therefore banks no
            // eggs for after a Take.
            if (total >= cap)
            {
                clock = now;
                return cap;
            }

            clock += laid * interval;
            return Mathf.Max(0, (int)total);
        }

        private static ZNetView View(Transform nest)
        {
            // Null covers a missing nest, a missing ZNetView and an invalid one. Callers can then
            // use GetZDO without further checks.
            ZNetView view = nest != null ? nest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return null;
            }

            return view;
        }

        private static long WorldSecond()
        {
            if (ZNet.instance == null)
            {
                return 0L;
            }

            // World time is cut to whole seconds, matching the long clock kept on the ZDO.
            return (long)ZNet.instance.GetTimeSeconds();
        }
    }

    /// <summary>
    /// The stars a nest has earned, stored on its ZDO.
    /// </summary>
    public static class SvermBroodStars
    {
        private const string StarKey = "RacesOfValheim_SvermStars";

        public static int Of(Transform nest)
        {
            ZNetView view = nest != null ? nest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return 0;
            }

            // Stored values outside 0–2 read as the nearest bound, so Hatch never raises past
            // level 3.
            return Mathf.Clamp(view.GetZDO().GetInt(StarKey, 0), 0, 2);
        }

        /// <summary>
        /// Claims ownership before writing and clamps the value, so Set(5) stores 2 and Set(-1)
        /// stores 0.
        /// </summary>
        public static void Set(Transform nest, int stars)
        {
            ZNetView view = nest != null ? nest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            view.GetZDO().Set(StarKey, Mathf.Clamp(stars, 0, 2));
        }
    }


    /// <summary>
    /// The carapace: armour and eitr regeneration priced from reference item sets per tier.
    /// </summary>
    public static class SvermCarapace
    {
        /// <summary>
        /// Nine slots hold states 0 to 8. GetArmor indexes these arrays after clamping to
        /// BossProgressionManager's bounds, so those bounds must lie within 0–8.
        /// </summary>
        private static readonly float[] armorCache = new float[9];
        private static readonly bool[] armorCached = new bool[9];
        /// <summary>
        /// A value of -1 marks the eitr reference as not yet summed.
        /// </summary>
        private static float eitrRegenReference = -1f;

        public static float GetArmor(int state)
        {
            state = Mathf.Clamp(state, BossProgressionManager.MinState, BossProgressionManager.MaxState);
            if (armorCached[state])
            {
                return armorCache[state];
            }

            // Nothing is cached here, so a call made after ObjectDB loads still prices the tier.
            if (ObjectDB.instance == null)
            {
                // Not cached: the item database is not loaded yet.
                return 0f;
            }

            float armor = 0f;
            // A null reference set prices the tier at nothing, apart from the top-tier bonus
            // below.
            string[] reference = SvermConfig.ArmorReferenceSets[state];
            if (reference != null)
            {
                foreach (string name in reference)
                {
                    armor += ArmorOf(name);
                }
            }

            // The top slot, state 8, adds FaderArmorBonus on top of its reference set.
            if (state >= 8)
            {
                armor += SvermConfig.FaderArmorBonus;
            }

            // The value is cached even when some items were missing and counted 0. That tier keeps
            // the lower value for as long as this static cache lives.
            armorCache[state] = armor;
            armorCached[state] = true;
            Logger.LogInfo(
                "[Sverm] Carapace tier " + state + " priced at " + armor.ToString("0.#") +
                " armour " + "from " + (reference == null ? "nothing" : string.Join(" + ", reference)) +
                " at quality 4.");
            return armor;
        }

        private static float ArmorOf(string prefabName)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                Logger.LogWarning("[Sverm] No item '" + prefabName + "' to price the carapace from; it contributes nothing to this tier.");
                return 0f;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return 0f;
            }

            // Base armour plus three per-level steps gives quality 4. For example, 20 base and 2
            // per level give 26.
            return drop.m_itemData.m_shared.m_armor + 3f * drop.m_itemData.m_shared.m_armorPerLevel;
        }

        /// <summary>
        /// A share of the eitr regeneration of the reference set, from tier 6 upward.
        /// </summary>
        public static float GetEitrRegenBonus(int state)
        {
            // Tiers below EitrSacsState get no bonus and never trigger the reference sum.
            if (state < SvermConfig.EitrSacsState)
            {
                return 0f;
            }

            if (ObjectDB.instance == null)
            {
                return 0f;
            }

            // Summed once across the reference set. Items that are missing or have no shared data
            // add nothing, with no warning.
            if (eitrRegenReference < 0f)
            {
                float sum = 0f;
                foreach (string name in SvermConfig.EitrReferenceSet)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        sum += drop.m_itemData.m_shared.m_eitrRegenModifier;
                    }
                }

                eitrRegenReference = sum;
                Logger.LogInfo(
                    "[Sverm] Eitr Sacs reference: eitr-weave set regenerates " + sum.ToString("0.##") +
                    ", " + "carapace returns " + SvermConfig.EitrRegenFraction.ToString("P0") + " of it.");
            }

            // The reference sum times the configured share. For example, a sum of 0.3 at 50% gives
            // 0.15.
            return eitrRegenReference * SvermConfig.EitrRegenFraction;
        }

        /// <summary>
        /// A linear scan of the configured sealed slot types. An empty list seals nothing.
        /// </summary>
        public static bool IsSealedSlot(ItemDrop.ItemData.ItemType type)
        {
            foreach (ItemDrop.ItemData.ItemType sealed_ in SvermConfig.SealedSlots)
            {
                if (sealed_ == type)
                {
                    return true;
                }
            }

            return false;
        }

        public static Color GetTint(int state)
        {
            // Clamped first so that an out-of-range state still indexes a valid tint.
            state = Mathf.Clamp(state, BossProgressionManager.MinState, BossProgressionManager.MaxState);
            return SvermConfig.CarapaceTintByState[state];
        }
    }


    /// <summary>
    /// The claws: unarmed damage graded per tier against a reference weapon.
    /// </summary>
    public static class SvermClaws
    {
        private static GameObject resolved;
        /// <summary>
        /// Gates only the warning, so a failed lookup is logged once even though each call retries
        /// it.
        /// </summary>
        private static bool resolveAttempted;
        private static HitData.DamageTypes referenceDamage;
        private static bool referenceRead;

        /// <summary>
        /// The first of the fallback prefabs that resolves.
        /// </summary>
        public static GameObject GetPrefab()
        {
            // Fallback names are tried in order, first in Jotunn's cache and then in ObjectDB. The
            // first hit is kept for good, and a miss is not cached, so later calls try again.
            if (resolved != null)
            {
                return resolved;
            }

            foreach (string name in SvermConfig.ClawPrefabFallbacks)
            {
                GameObject found = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (found == null && ObjectDB.instance != null)
                {
                    found = ObjectDB.instance.GetItemPrefab(name);
                }

                if (found != null)
                {
                    resolved = found;
                    Logger.LogInfo("[Sverm] Chitin Claws resolved to '" + name + "'.");
                    return resolved;
                }
            }

            if (!resolveAttempted)
            {
                resolveAttempted = true;
                Logger.LogWarning("[Sverm] None of " + string.Join(", ", SvermConfig.ClawPrefabFallbacks) + " resolved yet; retrying as the game loads.");
            }

            return null;
        }

        /// <summary>
        /// The damage the reference claws declare at quality 4.
        /// </summary>
        public static HitData.DamageTypes GetReferenceDamage()
        {
            if (referenceRead)
            {
                return referenceDamage;
            }

            // Until a prefab resolves, the default all-zero struct is returned. ApplyToUnarmedHit
            // then sees a zero total and leaves the hit alone.
            GameObject prefab = GetPrefab();
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                // Not cached as a failure, so a later call can still resolve it.
                return referenceDamage;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            HitData.DamageTypes baseline = shared.m_damages;
            HitData.DamageTypes perLevel = shared.m_damagesPerLevel;

            // Quality 4 is three upgrades above the base.
            int levels = 3;
            // Each damage type is base plus three per-level steps. For example, slash 35 with 6
            // per level gives 53. Fields not listed here stay zero.
            referenceDamage = new HitData.DamageTypes
            {
                m_blunt = baseline.m_blunt + (perLevel.m_blunt * levels),
                m_slash = baseline.m_slash + (perLevel.m_slash * levels),
                m_pierce = baseline.m_pierce + (perLevel.m_pierce * levels),
                m_chop = baseline.m_chop + (perLevel.m_chop * levels),
                m_pickaxe = baseline.m_pickaxe + (perLevel.m_pickaxe * levels),
                m_fire = baseline.m_fire + (perLevel.m_fire * levels),
                m_frost = baseline.m_frost + (perLevel.m_frost * levels),
                m_lightning = baseline.m_lightning + (perLevel.m_lightning * levels),
                m_poison = baseline.m_poison + (perLevel.m_poison * levels),
                m_spirit = baseline.m_spirit + (perLevel.m_spirit * levels),
            };
            referenceRead = true;

            Logger.LogInfo(
                "[Sverm] Chitin Claws at quality 4: " +
                "slash " + referenceDamage.m_slash.ToString("0.#") + ", pierce " + referenceDamage.m_pierce.ToString("0.#") + ", " +
                "blunt " + referenceDamage.m_blunt.ToString("0.#") + ".");
            return referenceDamage;
        }

        public static float GetDamagePercent(int state)
        {
            // Clamped so that any state indexes the per-state table.
            state = Mathf.Clamp(state, BossProgressionManager.MinState, BossProgressionManager.MaxState);
            return SvermConfig.ClawDamagePercentByState[state];
        }

        /// <summary>
        /// Replaces the physical damage of an unarmed hit with the graded claw damage.
        /// </summary>
        public static void ApplyToUnarmedHit(HitData hit, int state)
        {
            // Only slash, pierce and blunt are replaced, and the hit's other damage types stay.
            // For example, reference slash 53 at 0.5 sets slash to 26.5. A percent of zero or
            // less, or a zero total, leaves the hit unchanged.
            if (hit == null)
            {
                return;
            }

            HitData.DamageTypes reference = GetReferenceDamage();
            float percent = GetDamagePercent(state);
            if (percent <= 0f)
            {
                return;
            }

            float slash = reference.m_slash * percent;
            float pierce = reference.m_pierce * percent;
            float blunt = reference.m_blunt * percent;
            if (slash + pierce + blunt <= 0f)
            {
                return;
            }

            hit.m_damage.m_slash = slash;
            hit.m_damage.m_pierce = pierce;
            hit.m_damage.m_blunt = blunt;

            // At the top tier the claws add fire.
            if (state >= 8)
            {
                // Fire adds a share of the new physical total. For example, 40 physical at 0.25
                // adds 10 fire. This test uses the state as passed, not the clamped value.
                hit.m_damage.m_fire += (slash + pierce + blunt) * SvermConfig.ClawFireFraction;
            }
        }
    }

    /// <summary>
    /// Keeps the claws item in the local Sverm player's inventory and equipped in the right hand.
    /// </summary>
    public static class SvermClawSlot
    {
        /// <summary>
        /// The clone's prefab name. Find and IsClaws match on this or on the display-name token.
        /// </summary>
        public const string ItemName = "SvermMaulclaws";
        public const string ItemDisplayName = "$rov_item_sverm_claws_name";

        private const int ClawRow = 0;

        private static bool registered;
        /// <summary>
        /// A re-entry guard. EquipItem inside Maintain can unequip other items, which fires the
        /// UnequipItem postfix and would otherwise call Maintain again.
        /// </summary>
        private static bool maintaining;

        /// <summary>
        /// Registers the claws item as a clone of the reference prefab, once.
        /// </summary>
        public static void EnsureRegistered()
        {
            // Once set, the flag skips all further work, even if ObjectDB is later rebuilt.
            if (registered)
            {
                return;
            }

            // If ObjectDB already holds an item under this name, it is taken as registered and no
            // second clone is made.
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(ItemName) != null)
            {
                registered = true;
                return;
            }

            GameObject source = SvermClaws.GetPrefab();
            if (source == null)
            {
                // Tried again on the next call once the reference prefab resolves.
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(ItemName, source);
            if (clone == null)
            {
                Logger.LogWarning("[Sverm] Could not clone '" + source.name + "'; the claws stay unregistered.");
                return;
            }

            ItemDrop drop = clone.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                // Makes the claws a weightless quest item at a single quality with no durability,
                // so they cannot wear out or be repaired.
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                shared.m_name = ItemDisplayName;
                shared.m_description = "$rov_item_sverm_claws_desc";
                shared.m_questItem = true;
                shared.m_teleportable = true;
                shared.m_weight = 0f;
                shared.m_maxQuality = 1;
                shared.m_useDurability = false;
                shared.m_canBeReparied = false;
            }

            // The flag is set only after the item is handed to ItemManager. A failed clone above
            // leaves it clear so that a later call tries again.
            ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(clone, false));
            registered = true;
            Logger.LogInfo("[Sverm] Registered '" + ItemName + "' from '" + source.name + "'.");
        }

        public static void Maintain(Player player)
        {
            if (maintaining)
            {
                return;
            }

            // Only the local player is maintained, and only when it is a Sverm player.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (!SvermVisuals.IsSvermPlayer(player))
            {
                return;
            }

            maintaining = true;
            // The finally block clears the guard even if MaintainInner throws, so later calls are
            // not blocked for good.
            try
            {
                MaintainInner(player);
            }
            finally
            {
                maintaining = false;
            }
        }

        private static void MaintainInner(Player player)
        {
            // Registration is retried on every pass, so the claws appear once the reference prefab
            // resolves.
            EnsureRegistered();

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            ItemDrop.ItemData claws = Find(inventory);
            if (claws == null)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ItemName) : null;
                if (prefab == null)
                {
                    return;
                }

                // A full inventory refuses the item. Maintain then stops and tries again on its
                // next call.
                if (!inventory.AddItem(prefab, 1))
                {
                    return;
                }

                // Searched again because AddItem builds its own ItemData from the prefab.
                claws = Find(inventory);
                if (claws == null)
                {
                    return;
                }

                // Into the bottom-right seat if it is free.
                Vector2i seat = new Vector2i(inventory.GetWidth() - 1, inventory.GetHeight() - 1);
                // In an 8 × 4 grid the seat is (7, 3). The x check guards a zero-width grid. If
                // the seat is taken, the claws stay where AddItem put them.
                if (seat.x >= 0 && ItemAt(inventory, seat.x, seat.y) == null)
                {
                    claws.m_gridPos = seat;
                }

                Logger.LogInfo("[Sverm] Issued the Chitin Claws.");
            }

            // Durability is topped up on every pass.
            if (claws.m_durability < claws.GetMaxDurability())
            {
                claws.m_durability = claws.GetMaxDurability();
            }

            // m_rightItem is private and is read through Traverse. The claws are equipped only
            // into an empty right hand, outside an attack and while alive, so a weapon the player
            // holds is not displaced.
            if ((Traverse.Create(player).Field<ItemDrop.ItemData>("m_rightItem").Value) == null
                && !player.InAttack()
                && !player.IsDead())
            {
                player.EquipItem(claws, false);
            }
        }

        /// <summary>
        /// The item standing on the given seat of the grid, or null.
        /// </summary>
        private static ItemDrop.ItemData ItemAt(Inventory inventory, int x, int y)
        {
            // Returns the first item whose grid position matches.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_gridPos.x == x && item.m_gridPos.y == y)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// The claws in the inventory, matched by prefab name or display name.
        /// </summary>
        public static ItemDrop.ItemData Find(Inventory inventory)
        {
            if (inventory == null)
            {
                return null;
            }

            // Returns the first item in inventory order that matches either the prefab name or the
            // display token.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == ItemName)
                {
                    return item;
                }

                if (item != null && item.m_shared != null && item.m_shared.m_name == ItemDisplayName)
                {
                    return item;
                }
            }

            return null;
        }

        public static bool IsClaws(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            if (item.m_dropPrefab != null && item.m_dropPrefab.name == ItemName)
            {
                return true;
            }

            // Falls back to the display token when the drop prefab is absent or has another name.
            return item.m_shared.m_name == ItemDisplayName;
        }
    }

    /// <summary>
    /// When the local Sverm player unequips anything other than the claws, the claws are put back.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    public static class Sverm_UnequipItem_Patch
    {
        /// <summary>
        /// Runs after every unequip. When the claws themselves are unequipped it does nothing, so
        /// only removing another item calls Maintain, which re-equips the claws if the right hand
        /// is empty.
        /// </summary>
        public static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (!SvermVisuals.IsSvermPlayer(player))
            {
                return;
            }

            if (SvermClawSlot.IsClaws(item))
            {
                return;
            }

            SvermClawSlot.Maintain(player);
        }
    }

    /// <summary>
    /// The claws are never hidden from the local Sverm player's hand.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
    public static class Sverm_HideHandItems_Patch
    {
        public static bool Prefix(Humanoid __instance)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            if (!SvermVisuals.IsSvermPlayer(player))
            {
                return true;
            }

            ItemDrop.ItemData right = (Traverse.Create(__instance).Field<ItemDrop.ItemData>("m_rightItem").Value);
            // Returning false skips HideHandItems entirely while the claws are in the right hand,
            // so neither hand is hidden then. True lets the original method run.
            return !SvermClawSlot.IsClaws(right);
        }
    }

    /// <summary>
    /// The claws cannot be dragged out of the inventory by a Sverm player.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    public static class Sverm_SetupDragItem_Patch
    {
        /// <summary>
        /// Returning false cancels the drag and shows a message instead. The check looks at the
        /// local player's race, not at who owns the item.
        /// </summary>
        public static bool Prefix(ItemDrop.ItemData item)
        {
            if (!SvermClawSlot.IsClaws(item))
            {
                return true;
            }

            if (Player.m_localPlayer == null || !SvermVisuals.IsSvermPlayer(Player.m_localPlayer))
            {
                return true;
            }

            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_sverm_they_are_part_hands"));
            return false;
        }
    }
}

using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// A Crystal Golem a Skadi raises at a Stonecutter, bound to that Stonecutter for as long
    /// as it stands.
    /// </summary>
    public static class SkadiGolem
    {
        /// <summary>The creature's prefab name.</summary>
        public const string GolemName = "SkadiCrystalGolem";
        /// <summary>The placed piece that raises one.</summary>
        public const string SeedPieceName = "SkadiCrystalGolemSeed";
        public const string DisplayName = "$rov_creature_skadi_crystalgolem_name";

        /// <summary>The Stone Golem the creature is cloned from.</summary>
        private const string SourceGolem = "StoneGolem";
        /// <summary>The seed's model.</summary>
        private const string SourcePiece = "guard_stone";

        /// <summary>The Stonecutter's prefab.</summary>
        public const string StationPrefab = "piece_stonecutter";
        /// <summary>A Stone Golem trophy, one of the seed's costs.</summary>
        public const string GolemTrophy = "TrophySGolem";
        /// <summary>The Crystal the seed costs.</summary>
        public const string CrystalItem = "Crystal";
        /// <summary>How much Crystal the seed costs.</summary>
        public const int CrystalCost = 10;
        /// <summary>Moder's drop, the Dragon Tear.</summary>
        public const string ModerDrop = "DragonTear";

        /// <summary>
        /// The progression state that must be reached before a golem can be raised.
        /// </summary>
        public const int ModerProgressionState = 5;

        /// <summary>Past this far from its Stonecutter the golem drops its target.</summary>
        public const float LeashRange = 20f;
        /// <summary>Past this far from its Stonecutter the golem is put back beside it.</summary>
        public const float HardLeashRange = 30f;

        /// <summary>Golems one Stonecutter may hold.</summary>
        public const int MaxPerStation = 2;
        /// <summary>Golems allowed within the density radius.</summary>
        public const int MaxInArea = 10;
        /// <summary>The area <see cref="PieceDensityLimit.RadiusForArea"/> turns into the search radius.</summary>
        public const float DensityAreaKm2 = 2.59f;

        /// <summary>
        /// How long a golem outlives its Stonecutter before it crumbles.
        /// </summary>
        public const float WitherSeconds = 60f;

        /// <summary>How close to the anchor a Stonecutter must stand for the golem to stay.</summary>
        public const float StationCheckRange = 2f;
        /// <summary>
        /// How close the golem must be to its anchor before a missing Stonecutter counts as gone.
        /// </summary>
        public const float HomeCheckRange = 40f;

        /// <summary>How far an idle golem wanders.</summary>
        private const float WanderRange = 10f;

        public static void Register()
        {
            CacheStationName();

            if (!RegisterGolem())
            {
                return;
            }

            RegisterSeedPiece();

            PieceDensityLimit.RegisterGate(SeedPieceName, MayRaise);
        }

        /// <summary>
        /// Reads the Stonecutter's station name off its prefab, falling back to the default.
        /// </summary>
        private static void CacheStationName()
        {
            GameObject station = PrefabManager.Cache.GetPrefab<GameObject>(StationPrefab);
            CraftingStation component = station != null ? station.GetComponent<CraftingStation>() : null;
            if (component == null || string.IsNullOrEmpty(component.m_name))
            {
                Jotunn.Logger.LogWarning("[Skadi] Could not read the stonecutter's station name off '"
                    + StationPrefab + "'; falling back to '" + StationName + "'.");
                return;
            }

            StationName = component.m_name;
        }

        private static bool RegisterGolem()
        {
            GameObject golem = PrefabManager.Instance.CreateClonedPrefab(GolemName, SourceGolem);
            if (golem == null)
            {
                Jotunn.Logger.LogWarning("[Skadi] Could not clone StoneGolem; "
                    + DisplayName + " not registered.");
                return false;
            }

            Character character = golem.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = DisplayName;
            }

            SkadiIce.Apply(golem);

            BaseAI ai = golem.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.m_randomMoveRange = WanderRange;
                // A golem does not paddle.
                ai.m_avoidWater = true;
            }

            // Awake, leashed, blind to structures and never fleeing
            MonsterAI monsterAI = golem.GetComponent<MonsterAI>();
            if (monsterAI != null)
            {
                monsterAI.m_sleeping = false;
                monsterAI.m_attackPlayerObjects = false;
                monsterAI.m_alertRange = LeashRange;
                monsterAI.m_maxChaseDistance = LeashRange;
                monsterAI.m_fleeIfLowHealth = 0f;
                monsterAI.m_fleeIfNotAlerted = false;
                monsterAI.m_fleeIfHurtWhenTargetCantBeReached = false;
            }

            // Drops nothing and does not breed
            foreach (CharacterDrop drop in golem.GetComponentsInChildren<CharacterDrop>(true))
            {
                if (drop != null) UnityEngine.Object.DestroyImmediate(drop);
            }

            foreach (Procreation procreation in golem.GetComponentsInChildren<Procreation>(true))
            {
                if (procreation != null) UnityEngine.Object.DestroyImmediate(procreation);
            }

            golem.AddComponent<SkeletonSentryBehaviour>();
            golem.AddComponent<SkadiGolemGuard>();

            PrefabManager.Instance.AddPrefab(golem);
            Jotunn.Logger.LogInfo("[Skadi] " + GolemName + " from '" + SourceGolem
                + "': awake, tame, leashed, blind to structures, drops nothing.");
            return true;
        }

        private static void RegisterSeedPiece()
        {
            GameObject seed = PrefabManager.Instance.CreateClonedPrefab(SeedPieceName, SourcePiece);
            if (seed == null)
            {
                Jotunn.Logger.LogWarning("[Skadi] Could not clone guard_stone; "
                    + DisplayName + " cannot be built.");
                return;
            }

            // Keep only the piece, its network view and its wear
            foreach (MonoBehaviour component in seed.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component == null) continue;
                if (component is Piece || component is ZNetView || component is WearNTear)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(component);
            }

            AswidBloodRefinery.StripOffensive(seed, SeedPieceName);

            // The seed itself, so the Golem steps in already iced over
            SkadiIce.Apply(seed);

            SkadiGolemSeed behaviour = seed.AddComponent<SkadiGolemSeed>();
            Piece piece = seed.GetComponent<Piece>() ?? seed.AddComponent<Piece>();
            piece.m_resources = new Piece.Requirement[0];
            piece.m_name = DisplayName;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_icon = BorrowIcon(CrystalItem);

            PieceManager.Instance.AddPiece(new CustomPiece(seed, false, new PieceConfig
            {
                Name = DisplayName,
                Description = "$rov_piece_skadi_crystalgolem_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = CraftingStations.Stonecutter,
                Icon = BorrowIcon(CrystalItem),
                // A Stone Golem trophy, the Crystal and a Dragon Tear.
                Requirements = new[]
                {
                    new RequirementConfig
                    {
                        Item = GolemTrophy,
                        Amount = 1,
                        Recover = true
                    },
                    new RequirementConfig
                    {
                        Item = CrystalItem,
                        Amount = CrystalCost,
                        Recover = true
                    },
                    new RequirementConfig
                    {
                        Item = ModerDrop,
                        Amount = 1,
                        Recover = true
                    }
                }
            }));
        }

        /// <summary>See <see cref="PieceDensityLimit.MayBuild"/>; this is the Skadi rule behind it.</summary>
        public static bool MayRaise(Player player, Vector3 position)
        {
            if (player == null)
            {
                return true;
            }

            if (!SkadiRace.IsLocalSkadi())
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_skadi_stone_does_not_answer")); return false;
            }

            if (BossProgressionManager.GetCurrentProgressionState() < ModerProgressionState)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_skadi_tear_cold_nothing_wakes_stone")); return false;
            }

            CraftingStation station = FindStonecutter(position);
            if (station == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_skadi_needs_stonecutter_cut_at")); return false;
            }

            int tending = CountBoundTo(station.transform.position);
            if (tending >= MaxPerStation)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_skadi_that_stonecutter_already_holds_will", new object[] { tending }));
                return false;
            }

            int standing = PieceDensityLimit.Count(GolemName, position,
                PieceDensityLimit.RadiusForArea(DensityAreaKm2));
            if (standing >= MaxInArea)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_skadi_there_are_already_these_within", new object[] { standing }));
                return false;
            }

            return true;
        }

        /// <summary>The Stonecutter in build range of <paramref name="position"/>, if any.</summary>
        public static CraftingStation FindStonecutter(Vector3 position)
        {
            return CraftingStation.HaveBuildStationInRange(StationName, position);
        }

        /// <summary>Whether a Stonecutter still stands within <see cref="StationCheckRange"/> of <paramref name="position"/>.</summary>
        public static bool StonecutterStandsAt(Vector3 position)
        {
            return CraftingStation.FindClosestStationInRange(
                StationName, position, StationCheckRange) != null;
        }

        /// <summary>Golems already bound to the station at <paramref name="station"/>.</summary>
        public static int CountBoundTo(Vector3 station)
        {
            List<ZDO> golems = new List<ZDO>();
            if (!PieceDensityLimit.Gather(GolemName, golems))
            {
                return 0;
            }

            int bound = 0;
            foreach (ZDO zdo in golems)
            {
                if (zdo == null) continue;

                Vector3 anchor = zdo.GetVec3(SkadiGolemGuard.KeyAnchor, Vector3.zero);
                if (anchor != Vector3.zero && Vector3.SqrMagnitude(anchor - station) < 0.25f)
                {
                    bound++;
                }
            }

            return bound;
        }

        /// <summary>
        /// Makes the seed a known piece for a local Skadi.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null || !SkadiRace.IsLocalSkadi())
            {
                return;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab(SeedPieceName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            Traverse traverse = Traverse.Create(player);
            traverse.Method("AddKnownPiece", new object[] { piece }).GetValue();
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        private static Sprite BorrowIcon(string prefabName)
        {
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons
                : null;

            if (icons != null && icons.Length > 0 && icons[0] != null)
            {
                return icons[0];
            }

            Jotunn.Logger.LogWarning("[Skadi] Could not borrow the icon from '" + prefabName + "'.");
            return null;
        }

        private static string StationName = "$piece_stonecutter";
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class SkadiGolemKnownPatch
    {
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            SkadiGolem.EnsureKnown(__instance);
        }
    }

    /// <summary>
    /// Structures take no damage from a Crystal Golem.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage), new Type[] { typeof(HitData) })]
    public static class SkadiGolemStructureGuardPatch
    {
        public static bool Prefix(HitData __0)
        {
            if (__0 == null)
            {
                return true;
            }

            Character attacker = __0.GetAttacker();
            return attacker == null || attacker.GetComponent<SkadiGolemGuard>() == null;
        }
    }

    /// <summary>
    /// Keeps a Crystal Golem bound to its Stonecutter: leashes it, walks it home, puts it back
    /// when it strays too far and lets it crumble once the Stonecutter is gone.
    /// </summary>
    public class SkadiGolemGuard : MonoBehaviour
    {
        public const string KeyAnchor = "RoV_golemAnchor";

        /// <summary>
        /// Ticks of the time the golem's Stonecutter was found gone; zero while it stands.
        /// </summary>
        public const string KeyOrphanAt = "RoV_golemOrphanAt";

        private const float TickSeconds = 1f;

        private Character m_character;
        private BaseAI m_ai;
        private MonsterAI m_monsterAI;
        private ZNetView m_nview;
        private Rigidbody m_body;

        private static readonly MethodInfo SetPatrolPointMethod =
            AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) });
        private static readonly FieldInfo SpawnPointField =
            AccessTools.Field(typeof(BaseAI), "m_spawnPoint");

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_ai = GetComponent<BaseAI>();
            m_monsterAI = GetComponent<MonsterAI>();
            m_nview = GetComponent<ZNetView>();
            m_body = GetComponent<Rigidbody>();
            InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
        }

        /// <summary>The Stonecutter this golem is bound to, or <c>null</c> if it is not yet anchored.</summary>
        public Vector3? Anchor
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid())
                {
                    return null;
                }

                Vector3 anchor = m_nview.GetZDO().GetVec3(KeyAnchor, Vector3.zero);
                return anchor != Vector3.zero ? (Vector3?)anchor : null;
            }
        }

        /// <summary>
        /// Anchors the golem to a station, tames it and sends it home.
        /// </summary>
        public void Bind(Vector3 anchor)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            m_nview.GetZDO().Set(KeyAnchor, anchor);

            if (m_monsterAI != null)
            {
                m_monsterAI.MakeTame();
            }

            if (m_character != null)
            {
                m_character.SetTamed(true);
            }

            GoHome();
        }

        private void Tick()
        {
            // Only the owner drives the golem.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            if (m_character == null || m_character.IsDead())
            {
                return;
            }

            // A golem whose Stonecutter has gone crumbles.
            if (TickWither())
            {
                return;
            }

            Vector3? anchor = Anchor;
            if (anchor == null)
            {
                return;
            }

            float distance = Vector3.Distance(transform.position, anchor.Value);
            if (distance > SkadiGolem.LeashRange)
            {
                ClearTarget();
            }

            if (distance > SkadiGolem.HardLeashRange)
            {
                SnapHome(anchor.Value);
            }

            GoHome();
        }

        /// <summary>
        /// Notes when the Stonecutter is found gone, forgets it when it stands again, and
        /// crumbles the golem once it has been gone for <see cref="SkadiGolem.WitherSeconds"/>.
        /// Returns whether the golem crumbled.
        /// </summary>
        private bool TickWither()
        {
            Vector3? anchor = Anchor;
            if (anchor == null || ZNet.instance == null)
            {
                return false;
            }

            long orphanedAt = m_nview.GetZDO().GetLong(KeyOrphanAt, 0L);
            if (orphanedAt == 0L)
            {
                // The station is only judged from close enough to see it
                if (Vector3.SqrMagnitude(transform.position - anchor.Value)
                    > SkadiGolem.HomeCheckRange * SkadiGolem.HomeCheckRange)
                {
                    return false;
                }

                if (SkadiGolem.StonecutterStandsAt(anchor.Value))
                {
                    return false;
                }

                MarkOrphaned();
                return false;
            }

            if (SkadiGolem.StonecutterStandsAt(anchor.Value))
            {
                m_nview.GetZDO().Set(KeyOrphanAt, 0L);
                return false;
            }

            if ((ZNet.instance.GetTime() - new DateTime(orphanedAt)).TotalSeconds < SkadiGolem.WitherSeconds)
            {
                return false;
            }

            Crumble();
            return true;
        }

        /// <summary>
        /// Records when the Stonecutter was found gone and tells a nearby player.
        /// </summary>
        private void MarkOrphaned()
        {
            if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
            {
                return;
            }

            if (m_nview.GetZDO().GetLong(KeyOrphanAt, 0L) != 0L)
            {
                return;
            }

            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(KeyOrphanAt, ZNet.instance.GetTime().Ticks);

            if (Player.m_localPlayer != null
                && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 30f)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_skadi_stonecutter_gone_what_cut_will"));
            }
        }

        /// <summary>
        /// Points the golem's spawn and patrol point at its anchor.
        /// </summary>
        private void GoHome()
        {
            Vector3? anchor = Anchor;
            if (anchor == null || m_ai == null)
            {
                return;
            }

            // Its spawn point is its anchor, so it wanders around the station
            if (SpawnPointField != null)
            {
                SpawnPointField.SetValue(m_ai, anchor.Value);
            }

            if (SetPatrolPointMethod != null)
            {
                SetPatrolPointMethod.Invoke(m_ai, new object[] { anchor.Value });
            }
            else
            {
                // Fallback when SetPatrolPoint is not found
                Traverse traverse = Traverse.Create(m_ai);
                traverse.Field("m_patrolPoint").SetValue(anchor.Value);
                traverse.Field("m_patrol").SetValue(true);
            }
        }

        /// <summary>
        /// Drops whatever the golem is chasing.
        /// </summary>
        private void ClearTarget()
        {
            if (m_monsterAI == null)
            {
                return;
            }

            Traverse traverse = Traverse.Create(m_monsterAI);
            traverse.Field("m_targetCreature").SetValue(null);
            traverse.Field("m_targetStatic").SetValue(null);
        }

        /// <summary>
        /// A golem past the hard leash is put back beside its Stonecutter rather than left to
        /// walk back.
        /// </summary>
        private void SnapHome(Vector3 anchor)
        {
            Vector2 inward = UnityEngine.Random.insideUnitCircle * 3f;
            Vector3 to = anchor + new Vector3(inward.x, 0.5f, inward.y);

            transform.position = to;
            if (m_body != null)
            {
                m_body.linearVelocity = Vector3.zero;
            }

            ClearTarget();

            Jotunn.Logger.LogWarning("[Skadi] A golem was "
                + SkadiGolem.HardLeashRange.ToString("0")
                + " m or more from its stonecutter and could not walk back; it was put back.");
        }

        /// <summary>
        /// Kills the golem through its own damage path so its death runs as usual.
        /// </summary>
        private void Crumble()
        {
            if (m_character == null || m_character.IsDead())
            {
                return;
            }

            HitData hit = new HitData();
            hit.m_damage.m_damage = 1e10f;
            hit.m_hitType = HitData.HitType.Undefined;
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
    }

    /// <summary>
    /// On the placed seed: raises a golem bound to the Stonecutter in range and removes the seed.
    /// </summary>
    public class SkadiGolemSeed : MonoBehaviour
    {
        private void Start()
        {
            ZNetView nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(SkadiGolem.GolemName)
                : null;

            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Skadi] No '" + SkadiGolem.GolemName
                    + "' in ZNetScene; nothing was cut.");
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }

            CraftingStation station = SkadiGolem.FindStonecutter(transform.position);
            if (station == null)
            {
                Jotunn.Logger.LogWarning("[Skadi] No stonecutter in range at the moment of cutting; "
                    + "nothing was raised.");
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            GameObject spawned = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
            SkadiGolemGuard guard = spawned.GetComponent<SkadiGolemGuard>();
            if (guard != null)
            {
                guard.Bind(station.transform.position);
            }

            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Tints a prefab's materials an icy blue.
    /// </summary>
    public static class SkadiIce
    {
        /// <summary>The same pale blue the Skadi skin colour uses.</summary>
        public static readonly Color Albedo = new Color(0.6f, 0.8f, 1f, 1f);
        public static readonly Color Emission = new Color(0f, 0.5f, 1f, 1f);

        /// <summary>
        /// <paramref name="root"/>'s own materials, tinted. Cloned materials, never the shared
        /// instance; particle renderers are left alone.
        /// </summary>
        public static void Apply(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                Material[] sourceMaterials = renderer.sharedMaterials;
                Material[] replacements = new Material[sourceMaterials.Length];

                for (int i = 0; i < sourceMaterials.Length; i++)
                {
                    if (sourceMaterials[i] == null) continue;

                    Material material = new Material(sourceMaterials[i]);
                    if (material.HasProperty("_Color"))
                    {
                        Color color = material.GetColor("_Color");
                        material.SetColor("_Color",
                            new Color(color.r * Albedo.r, color.g * Albedo.g, color.b * Albedo.b, color.a));
                    }

                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", Emission);
                    }

                    replacements[i] = material;
                }

                renderer.sharedMaterials = replacements;
            }
        }
    }

    /// <summary>
    /// Raises the Elemental Magic skill: a share of the per-cast gain on each projectile's hit,
    /// and a flat gain per aura tick.
    /// </summary>
    public static class SkadiMagicSkill
    {
        /// <summary>
        /// Marks one projectile's hit for Elemental Magic, dividing the per-cast gain across
        /// the cast's projectiles so more projectiles never mean more levelling.
        /// </summary>
        public static void TagCast(HitData hit, int projectilesInCast)
        {
            if (hit == null)
            {
                return;
            }

            float perCast = SkadiConfig.MagicSkillGainPerCast != null
                ? SkadiConfig.MagicSkillGainPerCast.Value
                : 1.0f;

            if (perCast <= 0f)
            {
                return;
            }

            if (projectilesInCast < 1)
            {
                projectilesInCast = 1;
            }

            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_skillRaiseAmount = perCast / projectilesInCast;
        }

        /// <summary>
        /// Raises the local player's Elemental Magic once for an aura tick.
        /// </summary>
        public static void RaiseForAuraTick()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            float perTick = SkadiConfig.AuraSkillGainPerTick != null
                ? SkadiConfig.AuraSkillGainPerTick.Value
                : 0f;

            if (perTick <= 0f)
            {
                return;
            }

            Player.m_localPlayer.RaiseSkill(Skills.SkillType.ElementalMagic, perTick);
        }
    }
}

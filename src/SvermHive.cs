/*
 * Builds and registers the Brood Nest hammer piece at startup. Register walks SourceCandidates in
 * order and clones the first prefab that exists and passes IsSafeScenery. It strips living
 * components from that clone, scales it by HiveScale, and configures its Piece, WearNTear (only
 * when the source has none), a persistent ZNetView and SvermHiveBehaviour. MountMouths then
 * attaches the stomach before the piece goes to PieceManager. After that come the density limit,
 * re-registered whenever its config values change, and the race and progression placement gate.
 * The remaining internal helpers check and strip prefabs, find the nearest live nest and borrow
 * item icons.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// The Brood Nest: a hammer piece cloned from the first safe creep scenery prefab, stripped
    /// of anything alive, given a `WearNTear`, a persistent `ZNetView`, `SvermHiveBehaviour`
    /// and a stomach mouth, and gated to Sverm players from progression stage 3.
    public static class SvermHive
    {
        /// <summary>
        /// PieceName names the cloned prefab and is also the key for the density limit and the
        /// placement gate, so all three change together.
        /// </summary>
        public const string PieceName = "SvermBroodMound";
        /// <summary>
        /// A localization token; the same literal is written into piece.m_name below, so the two
        /// must be kept equal by hand.
        /// </summary>
        public const string DisplayName = "$rov_piece_sverm_broodmound_name";

        /// Tried in order; the first that exists and is safe scenery is cloned.
        private static readonly string[] SourceCandidates =
        {
            "CreepProp_pillar01",
            "CreepProp_egg_hanging01",
            "Creeppillar",
            "CreepProp_hanging01"
        };

        /// Tried in order for the stomach's model.
        private static readonly string[] MouthCandidates =
        {
            "TheHive",
            "CreepProp_egg_hanging01",
            "CreepProp_egg_hanging02",
            "SeekerEgg",
            "CreepProp_hanging01"
        };

        public static void Register()
        {
            // First candidate that exists and is not a creature.
            GameObject source = null;
            // Used only in the closing log line.
            string borrowedFrom = null;
            foreach (string candidate in SourceCandidates)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(candidate);
                if (prefab == null)
                    continue;
                // The check runs on the original before cloning, so a prefab carrying a creature
                // is never copied at all.
                if (!IsSafeScenery(prefab, candidate))
                    continue;

                // A null clone falls through to the next candidate; the first success ends the
                // loop.
                source = PrefabManager.Instance.CreateClonedPrefab(PieceName, prefab);
                if (source == null)
                    continue;

                borrowedFrom = candidate;
                break;
            }

            // Reached when no candidate exists or every one was refused; nothing is added or
            // registered, so the piece, density limit and gate are all absent.
            if (source == null)
            {
                Jotunn.Logger.LogWarning($"[Sverm] No safe scenery to build the nest from " +
                                         $"({string.Join(", ", SourceCandidates)}); the nest is not " +
                                         "registered. Not registering is the correct outcome: a nest " +
                                         "nobody can build beats a nest that turns out to be alive.");
                return;
            }

            // Only the clone is stripped; the scenery prefab it came from keeps its components.
            StripLife(source);

            // SvermHiveBehaviour.Awake records this as its built scale and multiplies the stage
            // scale onto it, e.g. HiveScale 2 and a stage scale of 1.5 give 3.
            float scale = SvermConfigManagement.HiveScale;
            source.transform.localScale = new Vector3(scale, scale, scale);

            // An existing Piece on the source is reused and overwritten rather than doubled.
            Piece piece = source.GetComponent<Piece>() ?? source.AddComponent<Piece>();
            piece.m_name = "$rov_piece_sverm_broodmound_name";
            piece.m_description = "$rov_piece_sverm_broodmound_desc";
            piece.m_groundPiece = false;
            piece.m_groundOnly = true;
            piece.m_cultivatedGroundOnly = false;
            piece.m_canBeRemoved = true;

            // Destructible, 1500 HP, when the source has no `WearNTear` of its own.
            if (source.GetComponent<WearNTear>() == null)
            {
                // When the source already has a WearNTear, its own health and effects stay, and
                // none of these values are applied.
                WearNTear wear = source.AddComponent<WearNTear>();
                wear.m_health = 1500f;
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
                // Fresh empty lists, so hits and destruction play no effects.
                wear.m_destroyedEffect = new EffectList();
                wear.m_hitEffect = new EffectList();
            }

            // Persistent, so the nest is saved with the world rather than vanishing on unload.
            ZNetView nview = source.GetComponent<ZNetView>() ?? source.AddComponent<ZNetView>();
            nview.m_persistent = true;
            nview.m_distant = false;
            nview.m_type = ZDO.ObjectType.Default;

            // Awake of this behaviour reads the ZNetView and localScale, both set just above.
            source.AddComponent<SvermHiveBehaviour>();

            // Runs after scaling, so the trunk height it measures reflects HiveScale.
            MountMouths(source);

            // Recover returns the wood and resin when the piece is removed; the icon falls through
            // three items and stays null if none has an icon.
            PieceManager.Instance.AddPiece(new CustomPiece(source, false, new PieceConfig
            {
                Name = DisplayName,
                Description = piece.m_description,
                PieceTable = PieceTables.Hammer,
                Category = "Crafting",
                Icon = BorrowIcon("TrophySeekerBrute")
                    ?? BorrowIcon("TrophySeeker")
                    ?? BorrowIcon("Honey"),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood",  Amount = 40, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 20, Recover = true }
                }
            }));

            // Registered once now, and again whenever radius or maximum changes; each call reads
            // the current values.
            RegisterNestDensity();
            if (SvermConfigManagement.NestRadiusValue != null)
                SvermConfigManagement.NestRadiusValue.SettingChanged += (sender, args) => RegisterNestDensity();
            if (SvermConfigManagement.NestMaxValue != null)
                SvermConfigManagement.NestMaxValue.SettingChanged += (sender, args) => RegisterNestDensity();

            // Only Sverm players may raise the nest, and only from progression stage 3.
            PieceDensityLimit.RegisterGate(PieceName, (player, position) =>
            {
                if (player == null)
                    return false;
                if (!SvermVisuals.IsSvermPlayer(player))
                {
                    player.Message(MessageHud.MessageType.Center,
                        ModText.Get("rov_msg_sverm_only_sverm_can_raise_hive"), 0, null);
                    return false;
                }
                // A numeric comparison: any state lower than HiveUnlockState is refused.
                if (BossProgressionManager.GetCurrentProgressionState() < SvermConfig.HiveUnlockState)
                {
                    player.Message(MessageHud.MessageType.Center,
                        ModText.Get("rov_msg_sverm_colony_will_not_wake_until"), 0, null);
                    return false;
                }
                return true;
            });

            Jotunn.Logger.LogInfo(
                $"[Sverm] Registered '{PieceName}' from '{borrowedFrom}'.");
        }

        // ----- Nest density -----

        /// Re-registered whenever the configured radius or maximum changes.
        private static void RegisterNestDensity()
        {
            // Passes the current radius and maximum under PieceName with the message key for the
            // limit.
            PieceDensityLimit.Register(PieceName,
                SvermConfigManagement.NestRadius,
                SvermConfigManagement.NestMax,
                "rov_msg_build_limit_sverm_hive");
        }

        // ----- Mouths -----

        /// Mounts the stomach, using the first safe mouth candidate as its model. With none it is
        /// mounted anyway, so the nest can still be fed.
        private static void MountMouths(GameObject prefab)
        {
            // Measured only to be reported in the log line below.
            float trunkHeight = ModelBorrow.HeightOf(prefab);

            GameObject donor = null;
            string borrowedFrom = null;
            foreach (string candidate in MouthCandidates)
            {
                GameObject it = PrefabManager.Cache.GetPrefab<GameObject>(candidate);
                if (it == null)
                    continue;
                // The same creature check as for the trunk, so a living donor is skipped.
                if (!IsSafeScenery(it, candidate))
                    continue;
                donor = it;
                borrowedFrom = candidate;
                break;
            }

            // With no donor, source stays null and the stomach is still mounted below with no
            // model.
            if (donor == null)
            {
                Jotunn.Logger.LogWarning($"[Sverm] No safe scenery to borrow the nest's mouths from " +
                                         $"({string.Join(", ", MouthCandidates)}); they are mounted " +
                                         "anyway, invisible but pressable, rather than leaving the nest " +
                                         "with no way to be fed.");
            }

            Jotunn.Logger.LogInfo($"[Sverm] Nest stomach borrowed from '{borrowedFrom ?? "nothing"}'; " +
                                  "the trunk " + $"measures {trunkHeight:0.##} m and the stomach sits at " +
                                  $"{SvermConfigManagement.StomachHeight:0.##} m.");
            // Only one mouth, the stomach, is mounted here.
            MountMouth<SvermHiveStomach>(
                prefab, donor, "SvermHiveStomach",
                SvermConfigManagement.StomachSize, SvermConfigManagement.StomachHeight);
        }

        /// One mouth: the donor's model attached at `height`, scaled to `size`, on the piece's
        /// layer, with a sphere collider and the mouth's behaviour script.
        private static void MountMouth<T>(GameObject prefab, GameObject source,
                                          string holderName, float size, float height)
            where T : SvermHiveMouth
        {
            // The holder sits at height above the prefab's root, with no rotation.
            GameObject holder = ModelBorrow.Attach(prefab.transform, holderName, source,
                new Vector3(0f, height, 0f), Quaternion.identity, size, "Sverm");
            // Taking the piece's layer keeps the collider on the same layer as the nest itself.
            holder.layer = prefab.layer;

            var collider = holder.AddComponent<SphereCollider>();
            // In the holder's local space the sphere spans from the origin up to size, e.g. size 2
            // gives a centre at y 1 and a radius of 1.
            collider.center = new Vector3(0f, size * 0.5f, 0f);
            collider.radius = size * 0.5f;

            holder.AddComponent<T>();
        }

        // ----- Helpers -----

        /// A creature is not scenery. Checked by component, not by name: anything carrying a
        /// Character, a BaseAI or a SpawnArea anywhere in its hierarchy is refused.
        internal static bool IsSafeScenery(GameObject source, string name)
        {
            // Passing true includes inactive children, so a disabled creature part is still found.
            if (source.GetComponentInChildren<Character>(true) != null)
            {
                Jotunn.Logger.LogWarning($"[Sverm] '{name}' carries a Character - it is a CREATURE, not " +
                                         "scenery. Refusing to make a building out of it.");
                return false;
            }
            if (source.GetComponentInChildren<BaseAI>(true) != null)
            {
                Jotunn.Logger.LogWarning($"[Sverm] '{name}' carries a BaseAI; refusing to make a building " +
                                         "out of it.");
                return false;
            }
            if (source.GetComponentInChildren<SpawnArea>(true) != null)
            {
                Jotunn.Logger.LogWarning($"[Sverm] '{name}' is a spawner; refusing to make a building out " +
                                         "of it.");
                return false;
            }
            
            return true;
        }

        /// Removes every BaseAI, Character, CharacterDrop, SpawnArea and Rigidbody in the copy.
        internal static void StripLife(GameObject copy)
        {
            // DestroyImmediate removes each component at once, unlike Destroy, which defers to the
            // end of the frame, so later lookups in Register no longer see them.
            foreach (var ai in copy.GetComponentsInChildren<BaseAI>(true))
            {
                if (ai != null)
                    UnityEngine.Object.DestroyImmediate(ai);
            }

            foreach (var c in copy.GetComponentsInChildren<Character>(true))
            {
                if (c != null)
                    UnityEngine.Object.DestroyImmediate(c);
            }
            foreach (var d in copy.GetComponentsInChildren<CharacterDrop>(true))
            {
                if (d != null)
                    UnityEngine.Object.DestroyImmediate(d);
            }

            foreach (var area in copy.GetComponentsInChildren<SpawnArea>(true))
            {
                if (area != null)
                    UnityEngine.Object.DestroyImmediate(area);
            }

            // Rigidbodies go too, so no physics body is left on the copy.
            foreach (var rigidbody in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rigidbody != null)
                    UnityEngine.Object.DestroyImmediate(rigidbody);
            }
        }

        /// <summary>
        /// Starts best at radius, so nests farther than radius are ignored and null comes back when
        /// none is near; with d &lt;= best a later nest at an equal distance replaces an earlier
        /// one.
        /// </summary>
        internal static SvermHiveBehaviour NearestNest(Vector3 position, float radius)
        {
            SvermHiveBehaviour nearest = null;
            float best = radius;
            foreach (SvermHiveBehaviour hive in UnityEngine.Object.FindObjectsOfType<SvermHiveBehaviour>())
            {
                if (hive == null)
                    continue;
                float d = Vector3.Distance(hive.transform.position, position);
                if (d <= best)
                {
                    best = d;
                    nearest = hive;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Returns the item's first icon, or null when the prefab, its data or its icon array is
        /// missing or empty.
        /// </summary>
        internal static Sprite BorrowIcon(string prefabName)
        {
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                return null;
            if (item.m_itemData.m_shared.m_icons == null || item.m_itemData.m_shared.m_icons.Length == 0)
                return null;
            return item.m_itemData.m_shared.m_icons[0];
        }
    }
}

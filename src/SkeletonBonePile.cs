/*
 * Builds the skeleton race's content at startup. Register clones vanilla prefabs into two cursed
 * skull materials, the Soul Stone, three thrall creatures and the bone pile piece, then hands off
 * to SkeletonSentry and caps how densely piles may be built. Each clone is retinted by Recolour,
 * and a failed clone logs a warning and is skipped without stopping the rest. The patch at the end
 * runs when the local player spawns and makes the pile and sentry buildable through EnsureKnown,
 * which finds the pile by the name RegisterPiece gave it.
 */
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // The Bone Pile and the skeleton side of the skull line: two cursed skull trophies, the
    // Soul Stone, the raised skeleton thralls, and the buildable pile itself — a clone of the
    // vanilla "BonePileSpawner" with its spawning machinery stripped off.
    public static class SkeletonBonePile
    {
        /// <summary>
        /// The prefab name that EnsureKnown looks the registered pile up by, and the key the
        /// density limit counts under.
        /// </summary>
        public const string PieceName = "SkeletonBonePile";
        public const string PieceDisplayName = "$rov_piece_skeleton_bonepile_name";

        public const string SoulStoneName = "SoulStone";
        public const string SoulStoneDisplayName = "$rov_item_skeleton_soulstone_name";
        public const int SoulStonePrice = 50;

        public const string SkullName = "CursedSkull";
        public const string SkullDisplayName = "$rov_item_skeleton_cursedskull_name";
        public const string GreaterSkullName = "GreaterCursedSkull";
        public const string GreaterSkullDisplayName = "$rov_item_skeleton_greatercursedskull_name";

        // The thralls: melee, ranged (given its bow as a fixed loadout) and rancid.
        public const string ThrallMeleeName = "SkeletonThrall_Melee";
        public const string ThrallRangedName = "SkeletonThrall_Ranged";
        public const string ThrallRancidName = "SkeletonThrall_Rancid";
        public const string ThrallMeleeDisplay = "$rov_creature_skeleton_thrallmelee_name";
        public const string ThrallRangedDisplay = "$rov_creature_skeleton_thrallranged_name";
        public const string ThrallRancidDisplay = "$rov_creature_skeleton_thrallrancid_name";
        public const string KindMelee = "SkeletonMelee";
        public const string KindRanged = "SkeletonRanged";
        public const string KindRancid = "SkeletonRancid";
        /// <summary>
        /// Doubles as the vanilla prefab the ranged thrall is cloned from and as the commanding
        /// race written into every thrall.
        /// </summary>
        public const string RaceId = "Skeleton";

        public const string BonePrefab = "BoneFragments";
        public const int BonesPerSlot = 20;
        public const string RancidTrophy = "TrophySkeletonPoison";
        public const int MeleeSlots = 4;
        public const int RangedSlots = 4;
        public const int MeleeSlotsUpgraded = 5;
        public const int RangedSlotsUpgraded = 5;
        public const int RancidSlots = 0;
        public const int RancidSlotsUpgraded = 2;
        public const float RespawnSeconds = 20f;
        public const float RespawnSecondsUpgraded = 15f;
        /// <summary>
        /// Handed to each thrall's RaisedThrall, except LeashRange, which becomes the AI's random
        /// move range instead.
        /// </summary>
        public const float OrphanWitherSeconds = 5f;
        public const float HomeCheckRange = 20f;
        public const float LeashRange = 10f;
        public const int MaxFollowers = -1;
        /// <summary>
        /// Given only to the rancid thrall; the other two register with the default escort count of
        /// zero.
        /// </summary>
        public const int RancidEscort = 5;
        public const int UpgradeProgressionState = 4;
        public const int MaxPilesInRange = 5;
        public const float DensityAreaKm2 = 1.6f;

        /// <summary>
        /// Applied as a uniform scale to the bone pile only, making it 1.2 times the size of the
        /// vanilla spawner in every axis.
        /// </summary>
        private const float ModelScale = 1.2f;

        /// <summary>
        /// Tints that Recolour writes over every material. The two skulls share a source and differ
        /// only in this colour, their names and their descriptions.
        /// </summary>
        private static readonly Color SoulStoneTint = new Color(0.15f, 0.85f, 0.35f, 1f);
        private static readonly Color PileTint = new Color(0.82f, 0.84f, 0.78f, 1f);
        private static readonly Color SkullTint = new Color(0.78f, 0.80f, 0.74f, 1f);
        private static readonly Color GreaterSkullTint = new Color(0.62f, 0.72f, 0.8f, 1f);

        public static void Register()
        {
            // The skulls come first. The pile's recipe further down names the plain skull by its
            // prefab name.
            RegisterSkull(SkullName, SkullDisplayName, SkullTint, "$rov_item_skeleton_cursedskull_desc");
            RegisterSkull(GreaterSkullName, GreaterSkullDisplayName, GreaterSkullTint, "$rov_item_skeleton_greatercursedskull_desc");
            RegisterSoulStone();
            RegisterThrall(ThrallMeleeName, "Skeleton_NoArcher", ThrallMeleeDisplay, KindMelee, forcedWeapon: null);
            RegisterThrall(ThrallRangedName, RaceId, ThrallRangedDisplay, KindRanged, forcedWeapon: "skeleton_bow");
            // The rancid thrall is the only one registered with a nonzero escort count.
            RegisterThrall(ThrallRancidName, "Skeleton_Poison", ThrallRancidDisplay, KindRancid, null, RancidEscort);
            RegisterPiece();
            SkeletonSentry.Register();
            // Construction is refused once too many piles stand within the area.
            PieceDensityLimit.Register(PieceName, PieceDensityLimit.RadiusForArea(DensityAreaKm2), MaxPilesInRange, "rov_msg_build_limit_skeleton_bonepile");
        }

        private static void RegisterSkull(string prefabName, string displayName, Color tint, string description)
        {
            // Clones the vanilla skeleton trophy under the new prefab name, so the vanilla trophy
            // itself is left as it is.
            var skull = PrefabManager.Instance.CreateClonedPrefab(prefabName, "TrophySkeleton");
            if (skull == null)
            {
                Jotunn.Logger.LogWarning($"[Skeleton] Could not clone TrophySkeleton; {displayName} not registered.");
                return;
            }
            Recolour(skull, tint);
            var itemDrop = skull.GetComponent<ItemDrop>();
            // Without an ItemDrop the clone is tinted but never registered, and unlike a failed
            // clone no warning is logged.
            if (itemDrop == null) return;
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_description = description;
            // Made a stackable material of weight 1 in stacks of 10, so it works as a recipe
            // ingredient.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 1f;
            shared.m_maxStackSize = 10;
            // The false leaves fixReference off, so Jotunn does not try to resolve mock references
            // in a prefab cloned from live vanilla data.
            ItemManager.Instance.AddItem(new CustomItem(skull, false));
        }

        private static void RegisterSoulStone()
        {
            // The Soul Stone starts from the vanilla Ruby and gets the green tint, a weight of 0.5
            // and stacks of 20.
            var stone = PrefabManager.Instance.CreateClonedPrefab(SoulStoneName, "Ruby");
            if (stone == null)
            {
                Jotunn.Logger.LogWarning("[Skeleton] Could not clone Ruby; Soul Stone not registered.");
                return;
            }
            Recolour(stone, SoulStoneTint);
            var itemDrop = stone.GetComponent<ItemDrop>();
            if (itemDrop == null) return;
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_name = SoulStoneDisplayName;
            shared.m_description = "$rov_item_skeleton_soulstone_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 0.5f;
            shared.m_maxStackSize = 20;
            ItemManager.Instance.AddItem(new CustomItem(stone, false));
        }

        private static void RegisterThrall(string prefabName, string source, string displayName,
            string kind, string forcedWeapon, int escortCount = 0)
        {
            var thrall = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            if (thrall == null)
            {
                Jotunn.Logger.LogWarning($"[Skeleton] Could not clone {source}; {displayName} not registered.");
                return;
            }

            // Renames the creature so it no longer carries the source creature's name.
            var character = thrall.GetComponent<Character>();
            if (character != null) character.m_name = displayName;

            var baseAI = thrall.GetComponent<BaseAI>();
            // Caps how far the AI wanders at random to LeashRange, 10 units.
            if (baseAI != null) baseAI.m_randomMoveRange = LeashRange;

            // A forced loadout replaces the borrowed prefab's weapons. Clearing the random pools
            // is part of it, or Humanoid.GiveDefaultItems picks a random set over ours.
            if (forcedWeapon != null)
            {
                var humanoid = thrall.GetComponent<Humanoid>();
                var weapon = PrefabManager.Cache.GetPrefab<GameObject>(forcedWeapon);
                if (humanoid != null && weapon != null)
                {
                    humanoid.m_defaultItems = new[] { weapon };
                    humanoid.m_randomWeapon = new GameObject[0];
                    humanoid.m_randomSets = new Humanoid.ItemSet[0];
                    Jotunn.Logger.LogInfo($"[Skeleton] {prefabName}: loadout forced to '{forcedWeapon}'.");
                }
                else
                {
                    Jotunn.Logger.LogWarning($"[Skeleton] {prefabName}: could not force '{forcedWeapon}'; it will roll a random weapon like a wild one.");
                }
            }

            // Thralls drop nothing. DestroyImmediate, not Destroy: this runs at prefab-build
            // time and the next statements read components in the same frame.
            foreach (var drop in thrall.GetComponentsInChildren<CharacterDrop>(true))
                if (drop != null) UnityEngine.Object.DestroyImmediate(drop);
            // Only a clone without a Tameable of its own borrows one from the wolf.
            if (thrall.GetComponent<Tameable>() == null)
            {
                var wolf = PrefabManager.Cache.GetPrefab<GameObject>("Wolf");
                var wolfTameable = wolf != null ? wolf.GetComponent<Tameable>() : null;
                if (wolfTameable != null)
                {
                    // Each public instance field of the wolf's Tameable is copied into the new
                    // component by reflection. Reference-typed values end up pointing at the same
                    // objects as the wolf's, and non-public fields keep their defaults.
                    var tameable = thrall.AddComponent<Tameable>();
                    foreach (var field in typeof(Tameable).GetFields(
                        BindingFlags.Instance | BindingFlags.Public))
                        field.SetValue(tameable, field.GetValue(wolfTameable));
                }
                else
                {
                    Jotunn.Logger.LogWarning($"[Skeleton] {prefabName}: could not borrow a Tameable from the vanilla Wolf.");
                }
            }

            // Added to every thrall regardless of how the loadout and Tameable steps went, and
            // carries the settings set from the constants above.
            var raised = thrall.AddComponent<RaisedThrall>();
            raised.m_kind = kind;
            raised.m_commandingRace = RaceId;
            raised.m_maxFollowers = MaxFollowers;
            raised.m_witherSeconds = OrphanWitherSeconds;
            raised.m_homeCheckRange = HomeCheckRange;
            raised.m_refusalMessage = "$rov_msg_thrall_refusal_skeleton";
            raised.m_escortCount = escortCount;

            // Registered only after every component change, so the prefab handed to Jotunn is the
            // finished thrall.
            PrefabManager.Instance.AddPrefab(thrall);
        }

        private static void RegisterPiece()
        {
            var pile = PrefabManager.Instance.CreateClonedPrefab(PieceName, "BonePileSpawner");
            if (pile == null)
            {
                Jotunn.Logger.LogWarning("[Skeleton] Could not clone BonePileSpawner; the bone pile is not registered.");
                return;
            }

            // The clone must not spawn: its SpawnArea components go.
            foreach (var area in pile.GetComponentsInChildren<SpawnArea>(true))
                if (area != null) UnityEngine.Object.DestroyImmediate(area);

            // Further stripping of the clone's offensive parts is handed to the refinery helper,
            // with the piece name passed along.
            AswidBloodRefinery.StripOffensive(pile, PieceName);

            // The behaviour gets the fresh Switch below through its m_switch field. The switch is
            // named with the piece's display name.
            var behaviour = pile.AddComponent<SkeletonBonePileBehaviour>();

            // Any switch the clone carries is replaced by a fresh one for the behaviour.
            foreach (var sw in pile.GetComponentsInChildren<Switch>(true))
                if (sw != null) UnityEngine.Object.DestroyImmediate(sw);
            behaviour.m_switch = pile.AddComponent<Switch>();
            behaviour.m_switch.m_name = PieceDisplayName;

            pile.transform.localScale = Vector3.one * ModelScale;
            Recolour(pile, PileTint);

            var piece = pile.GetComponent<Piece>() ?? pile.AddComponent<Piece>();
            // No crafting station and no build cost on the component itself; the cost comes from
            // the PieceConfig requirements further down.
            piece.m_craftingStation = null;
            piece.m_resources = new Piece.Requirement[0];
            piece.m_name = PieceDisplayName;
            // Removable with the hammer, and neither a ground piece nor restricted to ground
            // placement.
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_icon = BorrowIcon("TrophySkeleton");

            // The workbench's placement effect replaces the cloned one.
            var workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            if (workbench != null && workbench.m_placeEffect != null) piece.m_placeEffect = workbench.m_placeEffect;

            // The recipe is one cursed skull, 30 bone fragments and 10 ooze, all marked
            // recoverable, so they come back when the pile is removed. It sits on the hammer's
            // crafting tab.
            PieceManager.Instance.AddPiece(new CustomPiece(pile, fixReference: false, new PieceConfig
            {
                Name = PieceDisplayName,
                Description = "$rov_piece_skeleton_bonepile_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = BorrowIcon("TrophySkeleton"),
                Requirements = new[]
                {
                    new RequirementConfig { Item = SkullName, Amount = 1, Recover = true },
                    new RequirementConfig { Item = BonePrefab, Amount = 30, Recover = true },
                    new RequirementConfig { Item = "Ooze", Amount = 10, Recover = true }
                }
            }));
        }

        public static void EnsureKnown(Player player)
        {
            if (player == null) return;
            // Looks the pile up by name. If RegisterPiece bailed out, there is no prefab and the
            // method returns without teaching anything.
            var prefab = PrefabManager.Instance.GetPrefab(PieceName);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            var traverse = Traverse.Create(player);
            // Both calls are made by reflection through Traverse. The second refreshes the
            // player's available pieces so the pile shows up without waiting for another refresh.
            traverse.Method("AddKnownPiece", piece).GetValue();
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        private static Sprite BorrowIcon(string prefabName)
        {
            var prefab = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            // Reads the first icon of the named item. Any missing link in the chain gives null and
            // a logged warning.
            var icons = prefab != null ? prefab.m_itemData?.m_shared?.m_icons : null;
            if (icons != null && icons.Length > 0 && icons[0] != null) return icons[0];
            Jotunn.Logger.LogWarning($"[Skeleton] Could not borrow the icon from '{prefabName}'.");
            return null;
        }

        // Tints every material of every non-particle renderer under the root.
        private static void Recolour(GameObject root, Color tint)
        {
            // Includes inactive children, so parts hidden when the prefab is built are tinted as
            // well.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so effects keep their own colours.
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                // In Unity, renderer.materials hands back per-renderer material instances, so the
                // vanilla source prefab's shared materials keep their colour.
                foreach (var mat in renderer.materials)
                {
                    if (mat == null) continue;
                    mat.color = tint;
                    // The explicit _Color write is made only on shaders that declare that
                    // property.
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
                }
            }
        }
    }

    // The local player learns the bone pile and the sentry on spawn.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class SkeletonBonePileKnownPatch
    {
        public static void Postfix(Player __instance)
        {
            // OnSpawned is patched for every Player, but only the local one learns the pieces.
            if (__instance != Player.m_localPlayer) return;
            SkeletonBonePile.EnsureKnown(__instance);
            SkeletonSentry.EnsureKnown(__instance);
        }
    }
}

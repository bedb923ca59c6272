/*
 * Registers the Draugh race's build content through Jotunn. It adds two bone materials cloned from
 * BoneFragments and two thrall creatures cloned from Draugr and Draugr_Elite, with their drops
 * removed and a RaisedThrall component attached. It also adds a hammer-built body pile cloned from
 * Spawner_DraugrPile, whose spawner areas and Switch are replaced with a DraughSpawnerBehaviour
 * and a fresh Switch, and places a density limit on that pile. Each registration logs a warning
 * and stops if its source prefab cannot be cloned. The constants set the caps and timers that
 * DraughSpawnerBehaviour reads. A Harmony postfix on Player.OnSpawned teaches the local player the
 * pile piece.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// Registers the Draugh's cursed bones, their raised Draugr thralls and the body pile that raises them.
    public static class DraughSpawner
    {
        public const string PieceName = "DraughBodyPile";
        public const string PieceDisplayName = "$rov_piece_draugh_bodypile_name";

        public const string BoneName = "CursedBone";
        public const string BoneDisplayName = "$rov_item_draugh_cursedbone_name";
        public const string GreaterBoneName = "GreaterCursedBone";
        public const string GreaterBoneDisplayName = "$rov_item_draugh_greatercursedbone_name";

        public const string ThrallName = "DraughThrall_Draugr";
        public const string ThrallEliteName = "DraughThrall_DraugrElite";
        public const string ThrallDisplayName = "$rov_creature_draugh_thrall_name";
        public const string ThrallEliteDisplayName = "$rov_creature_draugh_thrallelite_name";

        public const string KindNormal = "DraughDraugr";
        public const string KindElite = "DraughDraugrElite";

        public const string RaceId = "Draugh";

        public const string TrophyDraugr = "TrophyDraugr";
        public const string TrophyDraugrElite = "TrophyDraugrElite";

        /// <summary>
        /// Flesh points that turn into one reserved thrall; a Draugr trophy is worth exactly this
        /// amount.
        /// </summary>
        public const float FleshPerThrall = 100f;
        /// <summary>
        /// Thrall caps per pile, raised to the Upgraded values once a greater bone is given; the
        /// elite cap of 0 means an un-upgraded pile raises no elites.
        /// </summary>
        public const int AliveCap = 5;
        public const int AliveCapUpgraded = 7;
        public const int EliteCap = 0;
        public const int EliteCapUpgraded = 3;
        /// <summary>
        /// Upper bounds for the pile's stored reserves, enforced by clamping in the pile's setters.
        /// </summary>
        public const int ReserveCap = 5;
        public const int ReserveCapElite = 3;
        /// <summary>
        /// Delay in seconds between raisings; the pile's two-second update reaches it after 30
        /// ticks.
        /// </summary>
        public const float RespawnSeconds = 60f;
        /// <summary>
        /// Handed to each thrall's RaisedThrall as its wither time and home check range.
        /// </summary>
        public const float OrphanWitherSeconds = 60f;
        public const float HomeCheckRange = 20f;
        /// <summary>
        /// Used as the thrall AI's random move range.
        /// </summary>
        public const float LeashRange = 10f;
        /// <summary>
        /// Handed to RaisedThrall as m_maxFollowers: 3 for normal thralls, 1 for elites.
        /// </summary>
        public const int MaxFollowers = 3;
        public const int MaxEliteFollowers = 1;

        /// <summary>
        /// A pile accepts a greater cursed bone only at this progression state or above.
        /// </summary>
        public const int UpgradeProgressionState = 4;

        /// <summary>
        /// At most 5 piles are allowed within the radius that PieceDensityLimit derives from a 1.6
        /// km² area.
        /// </summary>
        public const int MaxPilesInRange = 5;
        public const float DensityAreaKm2 = 1.6f;

        /// <summary>
        /// Uniform scale applied to the pile prefab.
        /// </summary>
        private const float ModelScale = 1.2f;

        private static readonly Color PileTint = new Color(0.22f, 0.52f, 0.24f, 1f);
        private static readonly Color BoneTint = new Color(0.35f, 0.45f, 0.3f, 1f);
        private static readonly Color GreaterBoneTint = new Color(0.2f, 0.55f, 0.25f, 1f);

        public static void Register()
        {
            // Bones are registered before the pile, which lists CursedBone in its requirements.
            RegisterBone(BoneName, BoneDisplayName, BoneTint, "$rov_item_draugh_cursedbone_desc");
            RegisterBone(GreaterBoneName, GreaterBoneDisplayName, GreaterBoneTint, "$rov_item_draugh_greatercursedbone_desc");
            RegisterThrall(ThrallName, "Draugr", ThrallDisplayName, KindNormal, MaxFollowers);
            RegisterThrall(ThrallEliteName, "Draugr_Elite", ThrallEliteDisplayName, KindElite, MaxEliteFollowers);
            RegisterPiece();
            PieceDensityLimit.Register(PieceName, PieceDensityLimit.RadiusForArea(DensityAreaKm2), MaxPilesInRange,
                "rov_msg_build_limit_draugh_bodypile");
        }

        // --- Items -----------------------------------------------------------

        private static void RegisterBone(string prefabName, string displayName, Color tint, string description)
        {
            // The clone takes prefabName as its prefab name, which is the name the pile's recipe
            // and the pile's item checks match.
            GameObject bone = PrefabManager.Instance.CreateClonedPrefab(prefabName, "BoneFragments");
            if (bone == null) { Jotunn.Logger.LogWarning($"[Draugh] Could not clone BoneFragments; {displayName} not registered."); return; }
            Recolour(bone, tint);
            ItemDrop drop = bone.GetComponent<ItemDrop>();
            if (drop == null) return;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_description = description;
            // The clone is forced to a material of weight 1 that stacks to 10, whatever the source
            // item's values were.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 1f;
            shared.m_maxStackSize = 10;
            ItemManager.Instance.AddItem(new CustomItem(bone, false));
        }

        private static void RegisterThrall(string prefabName, string source, string displayName, string kind, int maxFollowers)
        {
            GameObject thrall = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            if (thrall == null) { Jotunn.Logger.LogWarning($"[Draugh] Could not clone {source}; {displayName} not registered."); return; }

            // The display name is set only when the clone has a Character component; a missing AI
            // likewise just skips the move range.
            Character character = thrall.GetComponent<Character>();
            if (character != null)
                character.m_name = displayName;

            BaseAI ai = thrall.GetComponent<BaseAI>();
            if (ai != null)
                ai.m_randomMoveRange = LeashRange;

            // Raised, not born: no drops.
            foreach (CharacterDrop drops in thrall.GetComponentsInChildren<CharacterDrop>(true))
                if (drops != null) Object.DestroyImmediate(drops);

            // Added to the prefab, so every thrall spawned later carries these settings;
            // DraughSpawnerBehaviour.Spawn reads this component to bind the thrall to its pile.
            RaisedThrall behaviour = thrall.AddComponent<RaisedThrall>();
            behaviour.m_kind = kind;
            behaviour.m_commandingRace = RaceId;
            behaviour.m_maxFollowers = maxFollowers;
            behaviour.m_witherSeconds = OrphanWitherSeconds;
            behaviour.m_homeCheckRange = HomeCheckRange;
            behaviour.m_refusalMessage = "$rov_msg_thrall_refusal_draugh";

            // Added as a prefab so the pile can look it up by name in ZNetScene when raising.
            PrefabManager.Instance.AddPrefab(thrall);
        }

        // --- Piece -----------------------------------------------------------

        private static void RegisterPiece()
        {
            // Cloned from the game's Draugr pile spawner for its model, then stripped of its
            // spawning below.
            GameObject pile = PrefabManager.Instance.CreateClonedPrefab(PieceName, "Spawner_DraugrPile");
            if (pile == null) { Jotunn.Logger.LogWarning("[Draugh] Could not clone Spawner_DraugrPile; the body pile is not registered."); return; }

            // The pile raises only through its own behaviour, not the cloned spawner's rules.
            foreach (SpawnArea spawnArea in pile.GetComponentsInChildren<SpawnArea>(true))
                if (spawnArea != null) Object.DestroyImmediate(spawnArea);
            AswidBloodRefinery.StripOffensive(pile, PieceName);

            // The behaviour is added first so its m_switch field can point at the new Switch.
            // Unity remaps that reference to each placed copy's own Switch, which Awake then wires
            // to use and hover.
            DraughSpawnerBehaviour behaviour = pile.AddComponent<DraughSpawnerBehaviour>();
            // Replace any cloned Switch with a fresh one driven by the behaviour.
            foreach (Switch cloned in pile.GetComponentsInChildren<Switch>(true))
                if (cloned != null) Object.DestroyImmediate(cloned);
            behaviour.m_switch = pile.AddComponent<Switch>();
            behaviour.m_switch.m_name = PieceDisplayName;
            pile.transform.localScale = Vector3.one * ModelScale;
            Recolour(pile, PileTint);

            // Reuses the clone's Piece if it has one, otherwise adds one; the values set here are
            // then overridden where the PieceConfig below also sets them.
            Piece piece = pile.GetComponent<Piece>() ?? pile.AddComponent<Piece>();
            piece.m_craftingStation = null;
            // Leaves the component with no resources; the real cost comes from the PieceConfig
            // requirements.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_name = PieceDisplayName;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            // May be null when the trophy icon is unavailable; BorrowIcon then logs a warning.
            piece.m_icon = BorrowIcon(TrophyDraugr);
            // Borrow the workbench's place effect.
            Piece workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            if (workbench != null && workbench.m_placeEffect != null)
                piece.m_placeEffect = workbench.m_placeEffect;

            // Placed from the hammer's crafting tab for 1 CursedBone, 10 Entrails and 20
            // BoneFragments. Each requirement has 0 extra per level and is recoverable when the
            // pile is removed.
            PieceManager.Instance.AddPiece(new CustomPiece(pile, false, new PieceConfig
            {
                Name = PieceDisplayName,
                Description = "$rov_piece_draugh_bodypile_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = BorrowIcon(TrophyDraugr),
                Requirements = new[]
                {
                    new RequirementConfig(BoneName, 1, 0, true),
                    new RequirementConfig("Entrails", 10, 0, true),
                    new RequirementConfig("BoneFragments", 20, 0, true)
                }
            }));
        }

        /// <summary>
        /// Teaches a player the pile piece; a null player or a missing pile prefab leaves them
        /// unchanged.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null)
            {
                return;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab(PieceName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            // Both player methods are reached through Harmony's Traverse; refreshing the available
            // pieces list lets the build menu show the pile without waiting for another update.
            Traverse traverse = Traverse.Create(player);
            traverse.Method("AddKnownPiece", piece).GetValue();
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        /// <summary>
        /// Returns the first icon of the named item prefab, or null with a warning if the prefab,
        /// its shared data or its first icon is missing.
        /// </summary>
        private static Sprite BorrowIcon(string prefabName)
        {
            ItemDrop drop = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_icons : null;
            if (icons != null && icons.Length > 0 && icons[0] != null) return icons[0];
            Jotunn.Logger.LogWarning($"[Draugh] Could not borrow the icon from '{prefabName}'.");
            return null;
        }

        /// Every non-particle renderer on the clone is tinted.
        private static void Recolour(GameObject root, Color tint)
        {
            // Includes inactive children, so renderers that are switched off in the source prefab
            // are tinted too.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                // Reading renderer.materials gives the renderer its own material instances, so the
                // tint applies to this clone and not to shared materials.
                foreach (Material material in renderer.materials)
                {
                    if (material == null) continue;
                    material.color = tint;
                    // The tint is written both through material.color and, when the shader has it,
                    // the _Color property.
                    if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
                }
            }
        }
    }

    /// Makes sure the local player knows the body pile piece when spawning.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class DraughSpawnerKnownPatch
    {
        public static void Postfix(Player __instance)
        {
            // Only the local player's spawn is handled; other players spawning in the scene are
            // ignored.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            DraughSpawner.EnsureKnown(__instance);
        }
    }
}

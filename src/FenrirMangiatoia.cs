/*
 * Register builds everything at load. It makes two recoloured Bloodbag clones into material items.
 * It clones three pack creatures from vanilla creatures, strips their breeding and drops, and
 * gives each a sentry behaviour and a RaisedThrall configured from the constants here. It also
 * clones a barrel chest into a piece whose container and switches are replaced. Any step that
 * cannot clone its source logs a warning and registers nothing, leaving the other steps
 * unaffected. A postfix on Player.OnSpawned then makes the piece known to the local player.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim
{
    /// <summary>
    /// The Fenrir pack trough: registers the ulvsblod vials, the three pack
    /// creatures cloned from the vanilla Wolf, Ulv and Fenring, and the trough
    /// piece they are raised at.
    /// </summary>
    public static class FenrirMangiatoia
    {
        /// <summary>
        /// This name is used for cloning, for the density limit and for the known-piece lookup,
        /// while the display names are localisation tokens.
        /// </summary>
        public const string PieceName = "FenrirPackTrough";
        public const string PieceDisplayName = "$rov_piece_fenrir_packtrough_name";

        public const string UlvsblodName = "Ulvsblod";
        public const string UlvsblodDisplayName = "$rov_item_fenrir_ulvsblod_name";
        public const string GreaterUlvsblodName = "GreaterUlvsblod";
        public const string GreaterUlvsblodDisplayName = "$rov_item_fenrir_greaterulvsblod_name";

        // Prices of the two vials.
        public const int UlvsblodPrice = 500;
        public const int GreaterUlvsblodPrice = 1500;

        public const string WolfName = "FenrirPack_Wolf";
        public const string UlvName = "FenrirPack_Ulv";
        public const string FenrirName = "FenrirPack_Fenrir";
        public const string WolfDisplayName = "$rov_creature_fenrir_packwolf_name";
        public const string UlvDisplayName = "$rov_creature_fenrir_packulv_name";
        public const string FenrirDisplayName = "$rov_creature_fenrir_packfenrir_name";
        // The thrall kind each pack creature is raised as.
        public const string KindWolf = "FenrirPackWolf";
        public const string KindUlv = "FenrirPackUlv";
        public const string KindFenrir = "FenrirPackFenrir";
        /// <summary>
        /// Stored as each pack creature's commanding race.
        /// </summary>
        public const string RaceId = "Fenrir";
        /// <summary>
        /// One of the four ingredients in the trough's recipe.
        /// </summary>
        public const string ModerDrop = "DragonTear";
        public const string YagluthDrop = "YagluthDrop";
        public const int UpgradeProgressionState = 6;
        // Pack slots per kind.
        public const int WolfSlots = 10;
        public const int UlvSlots = 6;
        public const int FenrirSlots = 0;

        // Pack slots per kind once the upgrade progression state is reached.
        public const int WolfSlotsUpgraded = 15;

        public const int UlvSlotsUpgraded = 10;

        public const int FenrirSlotsUpgraded = 5;

        public const float WolfSeconds = 120f;
        public const float UlvSeconds = 180f;
        public const float FenrirSeconds = 300f;

        public const float WolfCost = 25f;
        public const float UlvCost = 50f;
        public const float FenrirCost = 100f;

        public const float TankCap = 400f;

        public const float TickSeconds = 5f;

        public const float OrphanWitherSeconds = 300f;

        // How far around the trough counts as "at home".
        public const float HomeCheckRange = 45f;
        // How far from home a pack creature roams.
        public const float LeashRange = 15f;

        // No cap on how many may follow you.
        public const int MaxFollowers = -1;

        // How many of these troughs may stand within the ring at once.
        public const int MaxTroughsInRange = 1;

        // One trough per this many square kilometres.
        public const float DensityAreaKm2 = 2.59f;

        // Registers the vials, the pack creatures and the trough, with its density limit.
        public static void Register()
        {
            RegisterUlvsblod(UlvsblodName, UlvsblodDisplayName, UlvsblodTint, "$rov_item_fenrir_ulvsblod_desc");
            RegisterUlvsblod(GreaterUlvsblodName, GreaterUlvsblodDisplayName, GreaterUlvsblodTint, "$rov_item_fenrir_greaterulvsblod_desc");

            // Only the Fenring clone is scaled, by 1.6, and the other two keep their source size.
            RegisterPackAnimal(WolfName, "Wolf", WolfDisplayName, KindWolf, "$rov_creature_fenrir_pack_desc", 1f);
            RegisterPackAnimal(UlvName, "Ulv", UlvDisplayName, KindUlv, "$rov_creature_fenrir_pack_desc", 1f);
            RegisterPackAnimal(FenrirName, "Fenring", FenrirDisplayName, KindFenrir, "$rov_creature_fenrir_packfenrir_desc", FenrirScale);

            RegisterPiece();

            // RadiusForArea turns the 2.59 km² into a radius, and MaxTroughsInRange allows a single
            // trough within that radius.
            PieceDensityLimit.Register(PieceName, PieceDensityLimit.RadiusForArea(DensityAreaKm2), MaxTroughsInRange, "rov_msg_build_limit_fenrir_packtrough");
        }

        private static void RegisterUlvsblod(string prefabName, string displayName, Color tint, string description)
        {
            // Cloning the vanilla blood bag brings its model and item component along, and only
            // the shared data is rewritten below.
            GameObject item = PrefabManager.Instance.CreateClonedPrefab(prefabName, "Bloodbag");
            if (item == null)
            {
                Jotunn.Logger.LogWarning($"[Fenrir] Could not clone Bloodbag; {displayName} not registered.");
                return;
            }

            // Renderer.materials yields per-renderer instances, so the tint lands on the clone's
            // materials and not on the source prefab's.
            Recolour(item, tint);
            ItemDrop drop = item.GetComponent<ItemDrop>();
            // A clone without an ItemDrop is left unregistered, although it has already been
            // recoloured.
            if (drop == null)
                return;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_description = description;
            // The item becomes a plain material with the food values it carried set to zero,
            // stacking to 10 at a weight of 1.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 1f;
            shared.m_maxStackSize = 10;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodRegen = 0f;
            shared.m_foodBurnTime = 0f;

            // With fixReference false, Jotunn does not resolve mock references on the clone.
            ItemManager.Instance.AddItem(new CustomItem(item, false));
        }

        /// <summary>
        /// One of the three pack animals: a clone of the named vanilla creature
        /// with its AI, model and animations intact, altered only in that it is
        /// owned, leashed to the trough, never breeds and drops nothing.
        /// </summary>
        private static void RegisterPackAnimal(string prefabName, string source, string displayName, string kind, string refusal, float scale)
        {
            GameObject creature = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            if (creature == null)
            {
                Jotunn.Logger.LogWarning($"[Fenrir] Could not clone {source}; {displayName} not registered.");
                return;
            }

            // The display name token goes on the Character, and a clone without one is still
            // registered under its prefab name.
            Character character = creature.GetComponent<Character>();
            if (character != null)
                character.m_name = displayName;

            // Only a scale other than 1 touches the transform, so the two wolf-sized clones keep
            // their prefab scale.
            if (scale != 1f)
                creature.transform.localScale = Vector3.one * scale;

            BaseAI baseAi = creature.GetComponent<BaseAI>();
            // The leash is applied through the AI's random move range, which limits idle wandering
            // to LeashRange.
            if (baseAi != null)
                baseAi.m_randomMoveRange = LeashRange;

            // A raised creature never breeds.
            foreach (Procreation mating in creature.GetComponentsInChildren<Procreation>(true))
                if (mating != null)
                    UnityEngine.Object.DestroyImmediate(mating);

            // A raised creature drops nothing.
            foreach (CharacterDrop drops in creature.GetComponentsInChildren<CharacterDrop>(true))
                if (drops != null)
                    UnityEngine.Object.DestroyImmediate(drops);

            // Without a Tameable of its own, the clone gets a copy of the vanilla Wolf's.
            if (creature.GetComponent<Tameable>() == null)
            {
                // The vanilla Wolf is read from the prefab cache; if it is not found, the clone
                // gets no Tameable at all.
                GameObject wolf = PrefabManager.Cache.GetPrefab<GameObject>("Wolf");
                Tameable original = wolf != null ? wolf.GetComponent<Tameable>() : null;
                // Only public instance fields are copied, so any private state of the Wolf's
                // Tameable stays at the new component's defaults.
                if (original != null)
                    CopyPublicFields(original, creature.AddComponent<Tameable>(), prefabName);
            }

            creature.AddComponent<SkeletonSentryBehaviour>();

            // The refusal text is the description token passed in, so the Fenring clone gets a
            // different text from the other two.
            RaisedThrall thrall = creature.AddComponent<RaisedThrall>();
            thrall.m_kind = kind;
            thrall.m_commandingRace = RaceId;
            thrall.m_maxFollowers = MaxFollowers;
            thrall.m_witherSeconds = OrphanWitherSeconds;
            thrall.m_homeCheckRange = HomeCheckRange;
            thrall.m_refusalMessage = refusal;

            // AddPrefab registers the clone so it can be spawned by name, and it is reached only
            // when the clone succeeded.
            PrefabManager.Instance.AddPrefab(creature);
            Jotunn.Logger.LogInfo($"[Fenrir] {prefabName} from '{source}': tamed, leashed, no drops, no breeding.");
        }

        public static bool IsMeat(string prefabName)
        {
            // A prefab counts as meat when the refinery gives it a flesh value above zero, and
            // null or empty names are refused before the lookup.
            return !string.IsNullOrEmpty(prefabName) && AswidBloodRefinery.FleshValue(prefabName) > 0;
        }

        /// Feed value of an item as flesh; 0 = not flesh.
        public static float FeedValue(string prefabName)
        {
            int raw = AswidBloodRefinery.FleshValue(prefabName);
            // Zero and negative raw values both come back as 0, so callers can rely on a FeedValue
            // above 0 alone.
            return raw > 0 ? raw : 0f;
        }

        private static void RegisterPiece()
        {
            // A barrel chest is the body; its container goes.
            GameObject piece = PrefabManager.Instance.CreateClonedPrefab(PieceName, "piece_chest_barrel");
            if (piece == null)
            {
                Jotunn.Logger.LogWarning("[Fenrir] Could not clone piece_chest_barrel; the trough is not registered.");
                return;
            }

            // The barrel's storage is removed, so the piece keeps only the chest's mesh.
            foreach (Container container in piece.GetComponentsInChildren<Container>(true))
                if (container != null)
                    UnityEngine.Object.DestroyImmediate(container);

            AswidBloodRefinery.StripOffensive(piece, PieceName);
            FenrirMangiatoiaBehaviour trough = piece.AddComponent<FenrirMangiatoiaBehaviour>();
            // Any Switch from the source is removed first, so the one added next is the only
            // Switch on the piece and is the one the trough holds.
            foreach (Switch s in piece.GetComponentsInChildren<Switch>(true))
                if (s != null)
                    UnityEngine.Object.DestroyImmediate(s);
            trough.m_switch = piece.AddComponent<Switch>();
            trough.m_switch.m_name = PieceDisplayName;

            // Scaled by 1.1 and tinted after the components are set up, and Recolour also reaches
            // the piece's child renderers.
            piece.transform.localScale = Vector3.one * TroughScale;
            Recolour(piece, TroughTint);

            WearNTear wnt = piece.GetComponent<WearNTear>();
            // Keeps the barrel's health; pickaxes cannot break it.
            if (wnt != null)
            {
                wnt.m_damages.m_pickaxe = HitData.DamageModifier.Immune; wnt.m_materialType = WearNTear.MaterialType.Iron;
                Jotunn.Logger.LogInfo($"[Fenrir] Trough health {wnt.m_health} (inherited), pickaxe immune.");
            }

            // Whichever Piece results is overwritten below: it gets no station and no resource
            // list of its own, and it can be removed.
            Piece pieceComponent = piece.GetComponent<Piece>() ?? piece.AddComponent<Piece>();
            pieceComponent.m_craftingStation = null; // free to place
            // The component's own requirements are emptied, and the recipe comes from the
            // PieceConfig passed to AddPiece.
            pieceComponent.m_resources = new Piece.Requirement[0];
            pieceComponent.m_name = PieceDisplayName;
            pieceComponent.m_canBeRemoved = true;
            pieceComponent.m_groundPiece = false;
            pieceComponent.m_groundOnly = false;
            // The same icon is borrowed twice, once for the component and once for the config.
            pieceComponent.m_icon = BorrowIcon("TrophyFenring");

            // Borrows the workbench's place effect, and keeps the barrel's own when the workbench
            // is missing or has none.
            Piece workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            if (workbench != null && workbench.m_placeEffect != null)
                pieceComponent.m_placeEffect = workbench.m_placeEffect;

            // Registered in the hammer's crafting category. The true flag on each requirement lets
            // its resources be recovered when the piece is removed.
            PieceManager.Instance.AddPiece(new CustomPiece(piece, false, new PieceConfig
            {
                Name = PieceDisplayName,
                Description = "$rov_piece_fenrir_packtrough_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = BorrowIcon("TrophyFenring"),
                Requirements = new[] {
                    new Jotunn.Configs.RequirementConfig(UlvsblodName, 1, 0, true),
                    new Jotunn.Configs.RequirementConfig("Silver", 10, 0, true),
                    new Jotunn.Configs.RequirementConfig(ModerDrop, 1, 0, true),
                    new Jotunn.Configs.RequirementConfig("FineWood", 20, 0, true)
                }
            }));
        }

        /// <summary>
        /// Makes the trough a known piece for the player.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null)
                return;
            // Does nothing when the prefab was never registered, for instance when its clone
            // failed at load.
            GameObject prefab = PrefabManager.Instance.GetPrefab(PieceName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
                return;
            // Both methods are called through Harmony's Traverse reflection, and the available
            // list is refreshed after the piece is added so that it includes the new known piece.
            Traverse t = Traverse.Create(player);
            t.Method("AddKnownPiece", new object[] { piece }).GetValue();
            t.Method("UpdateAvailablePiecesList").GetValue();
        }

        // Copies every public instance field of the original component onto the new one.
        private static void CopyPublicFields<T>(T source, T target, string label) where T : Component
        {
            if (source == null || target == null)
                return;
            int copied = 0;
            // Only fields declared public on T are copied, and reference-typed values end up
            // shared with the source rather than cloned.
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                field.SetValue(target, field.GetValue(source));
                copied++;
            }
            Jotunn.Logger.LogInfo($"[Fenrir] {label}: {copied} {typeof(T).Name} values taken from the vanilla Wolf.");
        }

        private static Sprite BorrowIcon(string prefabName)
        {
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons : null;
            // Takes the item's first icon. With no item or no icon it warns and returns null,
            // which leaves the piece without an icon.
            if (icons != null && icons.Length > 0 && icons[0] != null)
                return icons[0];
            Jotunn.Logger.LogWarning($"[Fenrir] Could not borrow the icon from '{prefabName}'.");
            return null;
        }

        // Tints every material of the clone, particles excepted.
        private static void Recolour(GameObject root, Color tint)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || renderer is ParticleSystemRenderer)
                    continue;
                Material[] materials = renderer.materials;
                foreach (Material material in materials)
                {
                    if (material == null)
                        continue;
                    // Every material on every renderer gets the same flat tint, which replaces its
                    // colour rather than multiplying it.
                    material.color = tint;
                    if (material.HasProperty("_Color"))
                        material.SetColor("_Color", tint);
                }
            }
        }

        private static readonly Color TroughTint = new Color(0.42f, 0.36f, 0.3f, 1f);
        private static readonly Color UlvsblodTint = new Color(0.55f, 0.1f, 0.12f, 1f);
        private static readonly Color GreaterUlvsblodTint = new Color(0.3f, 0.16f, 0.42f, 1f);
        // Scale of the trough.
        private const float TroughScale = 1.1f;
        // Scale of the Fenring pack creature.
        private const float FenrirScale = 1.6f;

    }

    /// <summary>
    /// Teaches the local player the trough piece when it spawns.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class FenrirMangiatoiaKnownPatch
    {
        public static void Postfix(Player __instance)
        {
            // Spawns of other players are ignored, so only the local player's known pieces change.
            if (__instance != Player.m_localPlayer)
                return;
            FenrirMangiatoia.EnsureKnown(__instance);
        }
    }
}

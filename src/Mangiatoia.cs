/*
 * Builds the pack trough content at registration time by cloning vanilla prefabs. Bloodbag becomes
 * two tinted materials, the vanilla Wolf, Ulv and Fenring become tamed pack animals carrying
 * RaisedThrall, and the barrel chest becomes a hammer-built trough carrying
 * FenrirMangiatoiaBehaviour and its own Switch. Register does the items and animals first, then
 * the piece, then a density limit for the piece. The public constants are also read elsewhere,
 * such as the prefab names used by the console command. IsMeat and FeedValue grade meat by the
 * refinery's flesh values, and a spawn patch teaches the local player the trough.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Registers the pack trough piece, the Ulvsblod items and the pack
    /// animals the trough raises.
    /// </summary>
    public static class FenrirMangiatoia
    {
        public const string PieceName = "FenrirPackTrough";
        public const string PieceDisplayName = "$rov_piece_fenrir_packtrough_name";

        public const string UlvsblodName = "Ulvsblod";
        public const string UlvsblodDisplayName = "$rov_item_fenrir_ulvsblod_name";
        public const string GreaterUlvsblodName = "GreaterUlvsblod";
        public const string GreaterUlvsblodDisplayName = "$rov_item_fenrir_greaterulvsblod_name";
        public const int UlvsblodPrice = 500;
        public const int GreaterUlvsblodPrice = 1500;

        public const string WolfName = "FenrirPack_Wolf";
        public const string UlvName = "FenrirPack_Ulv";
        public const string FenrirName = "FenrirPack_Fenrir";
        public const string WolfDisplayName = "$rov_creature_fenrir_packwolf_name";
        public const string UlvDisplayName = "$rov_creature_fenrir_packulv_name";
        public const string FenrirDisplayName = "$rov_creature_fenrir_packfenrir_name";

        /// <summary>Kind recorded on each pack animal prefab.</summary>
        public const string KindWolf = "FenrirPackWolf";
        public const string KindUlv = "FenrirPackUlv";
        public const string KindFenrir = "FenrirPackFenrir";
        public const string RaceId = "Fenrir";

        public const string ModerDrop = "DragonTear";
        public const string YagluthDrop = "YagluthDrop";

        public const int UpgradeProgressionState = 6;

        public const int WolfSlots = 10;
        public const int UlvSlots = 6;
        public const int FenrirSlots = 0;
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
        public const float HomeCheckRange = 45f;

        /// <summary>How far a pack animal moves about at random.</summary>
        public const float LeashRange = 15f;

        public const int MaxFollowers = -1;

        public const int MaxTroughsInRange = 1;

        public const float DensityAreaKm2 = 2.59f;

        private static readonly Color TroughTint = new Color(0.42f, 0.36f, 0.30f, 1f);
        private static readonly Color UlvsblodTint = new Color(0.55f, 0.10f, 0.12f, 1f);
        private static readonly Color GreaterUlvsblodTint = new Color(0.30f, 0.16f, 0.42f, 1f);

        private const float TroughScale = 1.1f;
        private const float FenrirScale = 1.6f;

        public static void Register()
        {
            // Each Register step logs a warning and skips itself when its vanilla source cannot be
            // cloned, so one missing source leaves the other registrations running.
            RegisterUlvsblod(UlvsblodName, UlvsblodDisplayName, UlvsblodTint, "$rov_item_fenrir_ulvsblod_desc");
            RegisterUlvsblod(GreaterUlvsblodName, GreaterUlvsblodDisplayName, GreaterUlvsblodTint, "$rov_item_fenrir_greaterulvsblod_desc");
            RegisterPackAnimal(WolfName, "Wolf", WolfDisplayName, KindWolf, "$rov_creature_fenrir_pack_desc", 1f);
            RegisterPackAnimal(UlvName, "Ulv", UlvDisplayName, KindUlv, "$rov_creature_fenrir_pack_desc", 1f);
            RegisterPackAnimal(FenrirName, "Fenring", FenrirDisplayName, KindFenrir, "$rov_creature_fenrir_packfenrir_desc", FenrirScale);
            RegisterPiece();
            // Passes a count of 1 for the trough within the radius that RadiusForArea derives from
            // DensityAreaKm2; this runs even if RegisterPiece bailed out.
            PieceDensityLimit.Register(PieceName, PieceDensityLimit.RadiusForArea(DensityAreaKm2), 1, "rov_msg_build_limit_fenrir_packtrough");
        }

        /// <summary>A tinted Bloodbag clone, renamed and stripped of food values.</summary>
        private static void RegisterUlvsblod(string prefabName, string displayName, Color tint, string description)
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, "Bloodbag");
            if (clone == null) { Jotunn.Logger.LogWarning($"[Fenrir] Could not clone Bloodbag; {displayName} not registered."); return; }

            Recolour(clone, tint);
            var drop = clone.GetComponent<ItemDrop>();
            // Without an ItemDrop the tinted clone is left without item data changes and is never
            // added to ItemManager.
            if (drop == null) return;

            var shared = drop.m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_description = description;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 1f;
            shared.m_maxStackSize = 10;
            // Not food.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodRegen = 0f;
            shared.m_foodBurnTime = 0f;

            // fixReference false tells Jotunn not to resolve mock references on the clone, which
            // is copied from a real vanilla prefab.
            ItemManager.Instance.AddItem(new CustomItem(clone, fixReference: false));
        }

        /// <summary>
        /// A tamed, leashed clone of a vanilla creature with no drops and no
        /// breeding, carrying the raised-thrall behaviour.
        /// </summary>
        private static void RegisterPackAnimal(string prefabName, string source, string displayName,
            string kind, string refusal, float scale)
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            if (clone == null) { Jotunn.Logger.LogWarning($"[Fenrir] Could not clone {source}; {displayName} not registered."); return; }

            var character = clone.GetComponent<Character>();
            if (character != null) character.m_name = displayName;

            // Only the Fenring clone is rescaled, to 1.6, because Wolf and Ulv pass 1 and keep the
            // source's scale.
            if (scale != 1f) clone.transform.localScale = Vector3.one * scale;

            var baseAI = clone.GetComponent<BaseAI>();
            // The random move range is set to LeashRange, so every pack animal wanders within 15
            // m.
            if (baseAI != null) baseAI.m_randomMoveRange = FenrirMangiatoia.LeashRange;

            // Procreation and CharacterDrop components are removed from the root and all children,
            // inactive ones included, with DestroyImmediate so they are gone at once, before the
            // clone is registered.
            foreach (var procreation in clone.GetComponentsInChildren<Procreation>(true))
                if (procreation != null) UnityEngine.Object.DestroyImmediate(procreation);
            foreach (var drops in clone.GetComponentsInChildren<CharacterDrop>(true))
                if (drops != null) UnityEngine.Object.DestroyImmediate(drops);

            // A source without a Tameable gets a copy of the vanilla Wolf's.
            if (clone.GetComponent<Tameable>() == null)
            {
                // Only public instance fields are copied from the vanilla Wolf's Tameable. A Wolf
                // source already has one, so this branch is skipped for it.
                var canis = PrefabManager.Cache.GetPrefab<GameObject>("Wolf");
                var tameable = canis != null ? canis.GetComponent<Tameable>() : null;
                if (tameable != null) CopyPublicFields(tameable, clone.AddComponent<Tameable>(), prefabName);
            }

            clone.AddComponent<SkeletonSentryBehaviour>();
            // The timing and range values come from the shared constants, so changing
            // OrphanWitherSeconds or HomeCheckRange retunes all three animals at once.
            var thrall = clone.AddComponent<RaisedThrall>();
            thrall.m_kind = kind;
            thrall.m_commandingRace = RaceId;
            thrall.m_maxFollowers = FenrirMangiatoia.MaxFollowers;
            thrall.m_witherSeconds = FenrirMangiatoia.OrphanWitherSeconds;
            thrall.m_homeCheckRange = FenrirMangiatoia.HomeCheckRange;
            // The refusal message gets the same key Register passes as the animal's description,
            // so Wolf and Ulv share one key and Fenring has its own.
            thrall.m_refusalMessage = refusal;

            PrefabManager.Instance.AddPrefab(clone);
            Jotunn.Logger.LogInfo($"[Fenrir] {prefabName} from '{source}': tamed, leashed, no drops, no breeding.");
        }

        /// <summary>
        /// Null or empty names are rejected before the refinery lookup, and any name with a
        /// positive flesh value counts as meat.
        /// </summary>
        public static bool IsMeat(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && AswidBloodRefinery.FleshValue(prefabName) > 0;
        }

        /// <summary>
        /// Non-positive flesh values become 0; for example, a flesh value of 5 feeds 5, while -1
        /// feeds 0.
        /// </summary>
        public static float FeedValue(string prefabName)
        {
            int value = AswidBloodRefinery.FleshValue(prefabName);
            return value > 0 ? value : 0f;
        }

        /// <summary>
        /// The trough, cloned from the barrel chest and built with the hammer.
        /// </summary>
        private static void RegisterPiece()
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(PieceName, "piece_chest_barrel");
            if (clone == null) { Jotunn.Logger.LogWarning("[Fenrir] Could not clone piece_chest_barrel; the trough is not registered."); return; }

            // Every Container, inactive ones included, is removed so the barrel clone no longer
            // holds storage, before StripOffensive is run on it.
            foreach (var container in clone.GetComponentsInChildren<Container>(true))
                if (container != null) UnityEngine.Object.DestroyImmediate(container);

            AswidBloodRefinery.StripOffensive(clone, PieceName);

            var loop = clone.AddComponent<FenrirMangiatoiaBehaviour>();
            // Any Switch the barrel carries is replaced by the trough's own.
            foreach (var sw in clone.GetComponentsInChildren<Switch>(true))
                if (sw != null) UnityEngine.Object.DestroyImmediate(sw);
            // The replacement Switch is created only after the loop, because the loop would
            // otherwise destroy it along with the barrel's.
            loop.m_switch = clone.AddComponent<Switch>();
            loop.m_switch.m_name = PieceDisplayName;

            clone.transform.localScale = Vector3.one * TroughScale;
            Recolour(clone, TroughTint);

            var wear = clone.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Pickaxe damage is set to Immune and the material to Iron, while health stays
                // whatever the barrel had, as the log line records.
                wear.m_damages.m_pickaxe = HitData.DamageModifier.Immune;
                wear.m_materialType = WearNTear.MaterialType.Iron;
                Jotunn.Logger.LogInfo($"[Fenrir] Trough health {wear.m_health} (inherited), pickaxe immune.");
            }

            // The barrel's Piece is reused if present. Its own resources are emptied and its
            // crafting station cleared, because the build cost comes from the PieceConfig
            // requirements below.
            var vanilla = clone.GetComponent<Piece>() ?? clone.AddComponent<Piece>();
            vanilla.m_craftingStation = null;
            vanilla.m_resources = new Piece.Requirement[0];
            vanilla.m_name = PieceDisplayName;
            vanilla.m_canBeRemoved = true;
            vanilla.m_groundPiece = false;
            vanilla.m_groundOnly = false;
            // The icon comes from TrophyFenring and is null if that item or its icons cannot be
            // found.
            vanilla.m_icon = BorrowIcon("TrophyFenring");
            var donor = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            // The workbench's place effect replaces the barrel's only when the workbench and its
            // effect exist.
            if (donor != null && donor.m_placeEffect != null) vanilla.m_placeEffect = donor.m_placeEffect;

            // The trough is built with the hammer under Crafting. Each requirement is item,
            // amount, per-level amount 0 and recover true: 1 Ulvsblod, 10 Silver, 1 DragonTear and
            // 20 FineWood.
            PieceManager.Instance.AddPiece(new CustomPiece(clone, false, new PieceConfig
            {
                Name = PieceDisplayName,
                Description = "$rov_piece_fenrir_packtrough_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = BorrowIcon("TrophyFenring"),
                Requirements = new[]
                {
                    new RequirementConfig(UlvsblodName, 1, 0, true),
                    new RequirementConfig("Silver", 10, 0, true),
                    new RequirementConfig(ModerDrop, 1, 0, true),
                    new RequirementConfig("FineWood", 20, 0, true),
                }
            }));
        }

        /// <summary>
        /// Adds the trough to the player's known pieces and refreshes the
        /// build menu.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            // A null player or a trough that never registered, or lacks a Piece, leaves the player
            // unchanged.
            if (player == null) return;
            var prefab = PrefabManager.Instance.GetPrefab(PieceName);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;

            // Traverse calls AddKnownPiece and then UpdateAvailablePiecesList on the player by
            // name through reflection. The refresh comes second so the build menu includes the
            // newly added piece.
            var p = Traverse.Create(player);
            p.Method("AddKnownPiece", piece).GetValue();
            p.Method("UpdateAvailablePiecesList").GetValue();
        }

        /// <summary>
        /// Copies every public instance field declared on or inherited by T through reflection, so
        /// reference-typed fields end up pointing at the same objects as the source's. A null
        /// source or target copies nothing and logs nothing.
        /// </summary>
        private static void CopyPublicFields<T>(T source, T target, string label) where T : Component
        {
            if (source == null || target == null) return;
            int copied = 0;
            foreach (var field in typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                field.SetValue(target, field.GetValue(source));
                copied++;
            }
            Jotunn.Logger.LogInfo($"[Fenrir] {label}: {copied} {typeof(T).Name} values taken from the vanilla Wolf.");
        }

        /// <summary>
        /// Returns the donor item's first icon. A missing prefab, item data, shared data, empty
        /// icon array or null first icon yields null with a warning.
        /// </summary>
        private static Sprite BorrowIcon(string prefabName)
        {
            var donor = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            var icons = donor != null && donor.m_itemData != null && donor.m_itemData.m_shared != null
                ? donor.m_itemData.m_shared.m_icons : null;
            if (icons != null && icons.Length > 0 && icons[0] != null) return icons[0];
            Jotunn.Logger.LogWarning($"[Fenrir] Could not borrow the icon from '{prefabName}'.");
            return null;
        }

        /// <summary>Tints every material of every non-particle renderer under
        /// the object.</summary>
        private static void Recolour(GameObject root, Color tint)
        {
            // Reading renderer.materials gives the renderer its own material instances in Unity,
            // and the tint is written both to color and, when the shader has it, to _Color.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so their effects keep their own colours.
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                foreach (var material in renderer.materials)
                {
                    if (material == null) continue;
                    material.color = tint;
                    if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
                }
            }
        }
    }

    /// <summary>
    /// The local player knows the trough from the moment he spawns.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FenrirMangiatoiaKnownPatch
    {
        public static void Postfix(Player __instance)
        {
            // Spawns of other players are ignored, so only the local player's known pieces change.
            if (__instance != Player.m_localPlayer) return;
            FenrirMangiatoia.EnsureKnown(__instance);
        }
    }
}

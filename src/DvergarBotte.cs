using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;

namespace RacesOfValheim
{
    /// <summary>
    ///     The Dvergar rune barrel: a piece cloned from the barrel chest that keeps and serves brews, plus the
    ///     helpers that read brews off their item prefabs.
    /// </summary>
    public static class DvergarBotte
    {
        public const string PieceName = "DvergarRuneBarrel";
        public const string PieceDisplayName = "$rov_piece_dvergar_runebarrel_name";

        public const string RaceId = "Dvergar";

        public const int MaxDoses = 20;

        public const float ServeRange = 30f;

        // --------------------------------------------------------------- the prefab

        /// <summary>
        ///     Clones the barrel chest into the rune barrel, strips what a serving station should not carry, and
        ///     registers it in the hammer's crafting tab.
        /// </summary>
        public static void Register()
        {
            Jotunn.Managers.PrefabManager prefabManager = Jotunn.Managers.PrefabManager.Instance;

            GameObject prefab = prefabManager.CreateClonedPrefab(DvergarBotte.PieceName, "piece_chest_barrel");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Dvergar] Could not clone piece_chest_barrel; the rune barrel is not registered.");
                return;
            }

            // The chest's containers would take over use and hover, so they go.
            foreach (Container leftOver in prefab.GetComponentsInChildren<Container>(true))
            {
                if (leftOver != null)
                {
                    UnityEngine.Object.DestroyImmediate(leftOver);
                }
            }

            AswidBloodRefinery.StripOffensive(prefab, DvergarBotte.PieceName);

            DvergarBotteBehaviour barrel = prefab.AddComponent<DvergarBotteBehaviour>();

            // Every switch on the clone goes, so only the barrel's own remains.
            foreach (Switch leftOver in prefab.GetComponentsInChildren<Switch>(true))
            {
                if (leftOver != null)
                {
                    UnityEngine.Object.DestroyImmediate(leftOver);
                }
            }

            barrel.m_switch = prefab.AddComponent<Switch>();
            barrel.m_switch.m_name = DvergarBotte.PieceDisplayName;

            // Smaller than the cloned barrel, and tinted.
            prefab.transform.localScale = Vector3.one * BarrelScale;
            DvergarBotte.Recolour(prefab, BarrelTint);

            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_craftingStation = null;
            // The cost comes from the piece config below.
            piece.m_resources = new Piece.Requirement[0];

            piece.m_name = DvergarBotte.PieceDisplayName;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_icon = DvergarBotte.BorrowIcon("MeadHealthMinor") ?? DvergarBotte.BorrowIcon("TrophyDvergr");

            Piece workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            if (workbench != null && workbench.m_placeEffect != null)
            {
                piece.m_placeEffect = workbench.m_placeEffect;
            }

            PieceConfig pieceConfig = new PieceConfig();
            pieceConfig.Name = DvergarBotte.PieceDisplayName;
            pieceConfig.Description = "$rov_piece_dvergar_runebarrel_desc";
            pieceConfig.PieceTable = PieceTables.Hammer;
            pieceConfig.Category = PieceCategories.Crafting;
            pieceConfig.Icon = DvergarBotte.BorrowIcon("MeadHealthMinor") ?? DvergarBotte.BorrowIcon("TrophyDvergr");
            pieceConfig.Requirements = new[]
            {
                new RequirementConfig("FineWood", 10, 0, true),
                new RequirementConfig("BlackMarble", 5, 0, true),
                new RequirementConfig("Sap", 1, 0, true),
            };

		    PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, pieceConfig));
        }

        /// <summary>The status effect an item prefab gives when consumed, or null.</summary>
        public static StatusEffect BrewEffect(string prefabName)
	    {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return null;
            }

            return item.m_itemData.m_shared.m_consumeStatusEffect;
        }

        public static bool IsBrew(string prefabName)
        {
            return DvergarBotte.BrewEffect(prefabName) != null;
        }

        /// <summary>Localizes the brew's own name at the time of the call — names come from each prefab's own `m_itemData.m_shared.m_name`, nothing hardcoded.</summary>
        public static string BrewDisplayName(string prefabName)
        {
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return prefabName;
            }

            return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
        }

        /// <summary>Adds the barrel to the player's known pieces and refreshes the build list.</summary>
        public static void EnsureKnown(Player player)
	    {
            if (player == null)
            {
                return;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab(DvergarBotte.PieceName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            Traverse playerTraverse = Traverse.Create(player);
            playerTraverse.Method("AddKnownPiece", new object[] { piece }).GetValue();
            playerTraverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        // -------------------------------------------------------- apparatus

        /// <summary>Slightly under full size. Still a cask, not a furnace.</summary>
        private const float BarrelScale = 0.7f;

        /// <summary>The tint every instance of the barrel carries, applied once at the prefab.</summary>
        private static readonly Color BarrelTint = new Color(0.30f, 0.42f, 0.40f);

        /// <summary>Recolours the materials of every renderer that is not a particle renderer.</summary>
        private static void Recolour(GameObject root, Color tint)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                foreach (Material material in renderer.materials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    material.color = tint;
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", tint);
                    }
                }
            }
        }

        /// <summary>The first icon out of an item's shared data, or null.</summary>
        private static UnityEngine.Sprite BorrowIcon(string prefabName)
        {
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            UnityEngine.Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons
                : null;

            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
    }

    /// <summary>
    ///     Makes the barrel known to the local player once it has spawned.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class DvergarBotteKnownPatch
    {
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            DvergarBotte.EnsureKnown(__instance);
        }
    }

    /// <summary>
    ///     Stops anyone who is not Dvergar from placing the barrel.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece", new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    public static class DvergarBotteRaceLockPatch
    {
        public static bool Prefix(Player __instance, Piece __0)
        {
            if (__instance != Player.m_localPlayer || __0 == null)
            {
                return true;
            }

            if (Utils.GetPrefabName(__0.gameObject) != DvergarBotte.PieceName)
            {
                return true;
            }

            if (DvergarRace.IsDvergar())
            {
                return true;
            }

            __instance.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_do_not_know_what_goes"));
            return false;
        }
    }
}

/*
 * Registers the Heartwood Seed item and its prep-table recipe, then the Heartwood Grove piece
 * built from the seed, then a density cap on how many groves may stand near each other. The grove
 * is a clone of the wooden chest that keeps its Container. GroveBehaviour gets that container, two
 * inert model holders (young and grown) and an interactable trough Switch, all built here under
 * the piece root. EnsureKnown teaches a player the piece and refreshes their hammer list.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Trenta race's Heartwood Seed item and the Heartwood Grove piece planted from it.
    /// </summary>
    public static class TrentaHeartwoodGrove
    {
        /// <summary>
        /// Register the seed item and the grove piece.
        /// </summary>
        public static void Register()
        {
            RegisterSeed();
            RegisterPiece();

            // Caps placement at GroveMaxInRange groves within a radius derived from the configured
            // area; a blocked placement shows the named message.
            PieceDensityLimit.Register("TrentaHeartwoodGrove",
                PieceDensityLimit.RadiusForArea(TrentaConfig.GroveDensityAreaKm2),
                TrentaConfig.GroveMaxInRange, "rov_msg_build_limit_trenta_grove");
        }

        private static void RegisterSeed()
        {
            // If AncientSeed cannot be cloned, nothing of the seed is registered, its recipe
            // included.
            GameObject seedPrefab = PrefabManager.Instance.CreateClonedPrefab("HeartwoodSeed", "AncientSeed");
            if (seedPrefab == null)
            {
                Jotunn.Logger.LogWarning("[Trenta] Could not clone AncientSeed; Heartwood Seed not registered.");
                return;
            }

            ItemDrop drop = seedPrefab.GetComponent<ItemDrop>();
            // Without an ItemDrop this returns silently, before either the item or its recipe is
            // added.
            if (drop == null)
            {
                return;
            }

            // Edits the clone's SharedData: its name and description keys, Material type, weight 1
            // and stacks of up to 10.
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$rov_item_trenta_heartwoodseed_name";
            shared.m_description = "$rov_item_trenta_heartwoodseed_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_weight = 1f;
            shared.m_maxStackSize = 10;

            ItemManager.Instance.AddItem(new CustomItem(seedPrefab, false));

            // At the prep table, one seed costs the configured amount of Fertilizer, one RotSeed
            // and ten YggdrasilWood.
            RecipeConfig seedRecipe = new RecipeConfig();
            seedRecipe.Item = "HeartwoodSeed";
            seedRecipe.Amount = 1;
            seedRecipe.CraftingStation = "piece_preptable";
            seedRecipe.Requirements = new[]
            {
                new RequirementConfig("Fertilizer", TrentaConfig.GroveSeedFertilizerCost, 0, true),
                new RequirementConfig("RotSeed", 1, 0, true),
                new RequirementConfig("YggdrasilWood", 10, 0, true),
            };
            ItemManager.Instance.AddRecipe(new CustomRecipe(seedRecipe));
        }

        private static void RegisterPiece()
        {
            GameObject pieceObject = PrefabManager.Instance.CreateClonedPrefab("TrentaHeartwoodGrove", "piece_chest_wood");
            if (pieceObject == null)
            {
                Jotunn.Logger.LogWarning("[Trenta] Could not clone piece_chest_wood; Heartwood Grove not registered.");
                return;
            }

            // The grove keeps the chest's storage. If the clone has no Container, registration
            // stops before the behaviour or piece is added.
            Container container = pieceObject.GetComponent<Container>();
            if (container == null)
            {
                Jotunn.Logger.LogWarning("[Trenta] piece_chest_wood clone has no Container; Heartwood Grove not registered.");
                return;
            }
            container.m_name = "$rov_piece_trenta_heartwoodgrove_name";

            GroveBehaviour grove = pieceObject.AddComponent<GroveBehaviour>();
            grove.m_container = container;
            // The young model is a beech sapling at its own scale; the grown model is a Yggdrasil
            // shoot scaled by GroveModelScale.
            grove.m_youngModel = BuildModel(pieceObject.transform, "GroveYoung", "Beech_Sapling", 1f);
            grove.m_grownModel = BuildModel(pieceObject.transform, "GroveGrown", "YggaShoot_small1", TrentaConfig.GroveModelScale);
            // BuildModel always returns a holder parented to the piece root, so the switch ends up
            // directly under that root.
            grove.m_switch = BuildTroughSwitch(grove.m_grownModel, grove.m_youngModel);

            Piece piece = pieceObject.GetComponent<Piece>();
            if (piece != null)
            {
                // The cloned chest's crafting station and cost are cleared. The build cost comes
                // from the config below: one HeartwoodSeed, with no crafting station needed.
                piece.m_craftingStation = null;
                piece.m_resources = new Piece.Requirement[0];
                piece.m_name = "$rov_piece_trenta_heartwoodgrove_name";
            }

            CustomPiece customPiece = new CustomPiece(pieceObject, false, new PieceConfig
            {
                Name = "$rov_piece_trenta_heartwoodgrove_name",
                Description = "$rov_piece_trenta_heartwoodgrove_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = new[]
                {
                    new RequirementConfig("HeartwoodSeed", 1, 0, true)
                }
            });

            PieceManager.Instance.AddPiece(customPiece);
        }

        /// <summary>
        /// Build an inert model holder under the grove: a copy of the source prefab with its
        /// behaviours, colliders and network views removed.
        /// </summary>
        private static GameObject BuildModel(Transform root, string name, string sourcePrefabName, float scale)
        {
            // The holder is created even when the source prefab is missing, so callers always get
            // a non-null, possibly empty, object.
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(root, false);
            holder.transform.localPosition = Vector3.zero;

            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(sourcePrefabName);
            if (source == null)
            {
                Jotunn.Logger.LogWarning($"[Trenta] Heartwood Grove: could not find model prefab '{sourcePrefabName}'.");
                return holder;
            }

            // The copy is placed under the holder, so the scale applies to the model while the
            // holder stays at the piece origin.
            GameObject model = Object.Instantiate(source, holder.transform);
            model.name = "model";
            model.transform.localPosition = Vector3.zero;
            model.transform.localScale = Vector3.one * scale;

            // The copy's scripts, colliders and network views are destroyed immediately, during
            // prefab setup, so it cannot run logic, block movement or register a network object of
            // its own.
            foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null) Object.DestroyImmediate(behaviour);
            }
            foreach (Collider col in model.GetComponentsInChildren<Collider>(true))
            {
                if (col != null) Object.DestroyImmediate(col);
            }
            foreach (ZNetView znv in model.GetComponentsInChildren<ZNetView>(true))
            {
                if (znv != null) Object.DestroyImmediate(znv);
            }

            return holder;
        }

        /// <summary>
        /// Add the interactable trough switch above the grove's models.
        /// </summary>
        private static Switch BuildTroughSwitch(GameObject grownModel, GameObject youngModel)
        {
            // The models' parent is the piece root. The young model's parent is used only if the
            // grown model is null.
            Transform parent = grownModel != null ? grownModel.transform.parent : youngModel.transform.parent;

            GameObject trough = new GameObject("GroveTrough");
            trough.transform.SetParent(parent, false);
            // A box 2.4 high centred 1.2 up spans local heights 0 to 2.4 over a 1.2 by 1.2
            // footprint.
            trough.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            // Uses the same layer as the piece root, so the box is hit by the same raycasts as the
            // piece's own colliders.
            trough.layer = parent.gameObject.layer;

            BoxCollider collider = trough.AddComponent<BoxCollider>();
            collider.size = new Vector3(1.2f, 2.4f, 1.2f);
            // A solid, non-trigger collider, so the player's interaction raycast can hit the
            // switch.
            collider.isTrigger = false;

            Switch troughSwitch = trough.AddComponent<Switch>();
            // m_name sets the name shown when hovering over the trough.
            troughSwitch.m_name = "$rov_piece_trenta_heartwoodgrove_name";
            return troughSwitch;
        }

        /// <summary>
        /// Teach the player the Heartwood Grove and refresh their available pieces list.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null) return;

            GameObject prefab = PrefabManager.Instance.GetPrefab("TrentaHeartwoodGrove");
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;

            Traverse traverse = Traverse.Create(player);
            // Traverse is used because AddKnownPiece is not public. UpdateAvailablePiecesList then
            // refreshes the hammer so the newly known piece shows up.
            traverse.Method("AddKnownPiece", new object[] { piece }).GetValue();
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }
    }

}

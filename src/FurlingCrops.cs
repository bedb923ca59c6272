/*
 * Builds Furling crops by cloning vanilla prefabs, then tinting and renaming the clones. Metal
 * flax yields a fibre, the windmill grinds the fibre into dust, and the smelter turns the dust
 * into whatever it already makes from the matching ore. Berry bushes yield Stone or Flint
 * directly. Register runs three steps in order: build each crop's chain of prefabs, build the
 * bushes, then add the conversions, which read the FlaxPrefab and DustPrefab that the first step
 * stored on the static Crops entries. EnsureKnown later teaches a player the saplings and bushes,
 * looking them up by prefab name.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Logger = Jotunn.Logger;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Furling cultivations: metal flax whose fibre the windmill grinds into
    /// dust and the smelter turns into metal, and berry bushes that yield Stone
    /// and Flint. All are planted with the cultivator.
    /// </summary>
    public static class FurlingCrops
    {
        /// <summary>
        /// Holds the names for one metal's chain. The two GameObject fields are filled in at run
        /// time rather than in the table.
        /// </summary>
        private class MetalCrop
        {
            public string Metal;
            public string FlaxName;              // the fibre
            public string FlaxDisplay;
            public string DustName;              // the windmill's product
            public string DustDisplay;
            public string PickableName;          // grown plant
            public string SaplingName;
            public string SaplingDisplay;
            /// <summary>
            /// This ore also supplies the dust's weight, stack size, teleport flag and icon. It is
            /// also the name matched against the smelter's table to find the metal output.
            /// </summary>
            public string OrePrefab;             // the smelter's half, for this metal
            public Color Tint;

            /// <summary>
            /// These stay null until RegisterCrop runs, and also when a clone fails. A null
            /// FlaxPrefab leaves the grown plant dropping the vanilla flax. Either being null makes
            /// AddConversions skip that crop.
            /// </summary>
            public GameObject FlaxPrefab;
            public GameObject DustPrefab;
        }

        private class RockBerry
        {
            public string BerryName;
            public string BerryDisplay;
            public string BushName;
            public string BushDisplay;
            public string YieldPrefab;           // Stone or Flint
            public Color Tint;
        }

        /// <summary>
        /// Iron's ore entry is IronScrap, so iron dust smelts into whatever the smelter lists for
        /// IronScrap.
        /// </summary>
        static readonly MetalCrop[] Crops = new MetalCrop[]
        {
            new MetalCrop { Metal = "Copper", FlaxName = "CopperFlax",
                FlaxDisplay = "$rov_item_furling_copperflax_name",
                DustName = "CopperDust", DustDisplay = "$rov_item_furling_copperdust_name",
                PickableName = "Pickable_CopperFlax",
                SaplingName = "sapling_copperflax", SaplingDisplay = "$rov_piece_furling_copperflaxsapling_name",
                OrePrefab = "CopperOre", Tint = new Color(0.72f, 0.45f, 0.2f) },
            new MetalCrop { Metal = "Tin", FlaxName = "TinFlax",
                FlaxDisplay = "$rov_item_furling_tinflax_name",
                DustName = "TinDust", DustDisplay = "$rov_item_furling_tindust_name",
                PickableName = "Pickable_TinFlax",
                SaplingName = "sapling_tinflax", SaplingDisplay = "$rov_piece_furling_tinflaxsapling_name",
                OrePrefab = "TinOre", Tint = new Color(0.8f, 0.82f, 0.85f) },
            new MetalCrop { Metal = "Iron", FlaxName = "IronFlax",
                FlaxDisplay = "$rov_item_furling_ironflax_name",
                DustName = "IronDust", DustDisplay = "$rov_item_furling_irondust_name",
                PickableName = "Pickable_IronFlax",
                SaplingName = "sapling_ironflax", SaplingDisplay = "$rov_piece_furling_ironflaxsapling_name",
                OrePrefab = "IronScrap", Tint = new Color(0.35f, 0.36f, 0.38f) }
        };

        // Not smelted, so no conversion.
        static readonly RockBerry[] Berries = new RockBerry[]
        {
            new RockBerry { BerryName = "Stoneberry", BerryDisplay = "$rov_item_furling_stoneberry_name",
                BushName = "StoneberryBush", BushDisplay = "$rov_piece_furling_stoneberrybush_name",
                YieldPrefab = "Stone", Tint = new Color(0.55f, 0.55f, 0.55f) },
            new RockBerry { BerryName = "Flintberry", BerryDisplay = "$rov_item_furling_flintberry_name",
                BushName = "FlintberryBush", BushDisplay = "$rov_piece_furling_flintberrybush_name",
                YieldPrefab = "Flint", Tint = new Color(0.3f, 0.32f, 0.35f) }
        };

        // The description token is the name token with _name replaced by _desc.
        private static string DescriptionFor(string nameToken)
        {
            // For example, "$rov_item_furling_tinflax_name" gives
            // "$rov_item_furling_tinflax_desc". A token without the suffix comes back unchanged.
            return nameToken.EndsWith("_name") ? nameToken.Substring(0, nameToken.Length - "_name".Length) + "_desc" : nameToken;
        }

        /// <summary>
        /// AddConversions has to come last because it reads the prefabs that RegisterCrop stores on
        /// each crop.
        /// </summary>
        public static void Register()
        {
            foreach (var crop in Crops) RegisterCrop(crop);
            foreach (var berry in Berries) RegisterBerry(berry);
            AddConversions();
        }

        private static void RegisterCrop(MetalCrop crop)
        {
            // The fibre is built first so that BuildGrownFlax can point the harvest at it. The
            // grown plant is built before the sapling so that the sapling can grow into it.
            crop.FlaxPrefab = BuildFlax(crop);
            crop.DustPrefab = BuildDust(crop);
            var grown = BuildGrownFlax(crop);
            BuildSapling(crop, grown);
        }

        private static GameObject BuildFlax(MetalCrop crop)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(crop.FlaxName, "Flax");
            if (prefab == null)
            {
                Logger.LogWarning($"[Furling] Could not clone Flax; {crop.FlaxDisplay} not registered.");
                return null;
            }

            Recolour(prefab, crop.Tint);

            var drop = prefab.GetComponent<ItemDrop>();
            // Leaving this early means the prefab is never added as an item and FlaxPrefab stays
            // null.
            if (drop == null) return null;

            var shared = drop.m_itemData.m_shared;
            shared.m_name = crop.FlaxDisplay;
            shared.m_description = DescriptionFor(crop.FlaxDisplay);

            ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false));
            return prefab;
        }

        private static GameObject BuildDust(MetalCrop crop)
        {
            // A material, not food: it is carried to the smelter.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(crop.DustName, "BarleyFlour");
            if (prefab == null)
            {
                Logger.LogWarning($"[Furling] Could not clone BarleyFlour; {crop.DustDisplay} not registered.");
                return null;
            }

            Recolour(prefab, crop.Tint);

            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return null;

            var shared = drop.m_itemData.m_shared;
            shared.m_name = crop.DustDisplay;
            shared.m_description = DescriptionFor(crop.DustDisplay);
            // Zeroing the food values and the consume effect makes the flour clone a material that
            // cannot be eaten.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_consumeStatusEffect = null;

            // The dust copies the ore's handling. For example, if CopperOre cannot be teleported,
            // CopperDust cannot be either, and both stack to the same size.
            var ore = SharedOf(crop.OrePrefab);
            if (ore != null)
            {
                shared.m_weight = ore.m_weight;
                shared.m_maxStackSize = ore.m_maxStackSize;
                shared.m_teleportable = ore.m_teleportable;
            }
            else
            {
                Logger.LogWarning($"[Furling] No '{crop.OrePrefab}' to copy ore behaviour from; " +
                    $"{crop.DustDisplay} falls back to blocking teleport only.");
                // Without an ore to copy, the dust keeps the flour's weight and stack size and
                // only its teleport flag is changed.
                shared.m_teleportable = false;
            }

            // If no icon is found, the dust keeps the flour icon it was cloned with.
            var sprite = BorrowIcon(crop.OrePrefab);
            if (sprite != null) shared.m_icons = new[] { sprite };

            ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false));
            return prefab;
        }

        private static GameObject BuildGrownFlax(MetalCrop crop)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(crop.PickableName, "Pickable_Flax");
            if (prefab == null)
            {
                Logger.LogWarning($"[Furling] Could not clone Pickable_Flax; grown {crop.FlaxDisplay} not registered.");
                return null;
            }

            Recolour(prefab, crop.Tint);

            var pickable = prefab.GetComponent<Pickable>();
            if (pickable == null)
            {
                Logger.LogWarning($"[Furling] {crop.PickableName} has no Pickable; it will drop nothing.");
            }
            else if (crop.FlaxPrefab != null)
            {
                // Harvesting then gives this crop's tinted fibre instead of vanilla flax. When
                // FlaxPrefab is null, the clone's original drop is kept.
                pickable.m_itemPrefab = crop.FlaxPrefab;
                pickable.m_overrideName = crop.FlaxDisplay;
            }

            // The grown plant is registered with AddPrefab because it is neither an item nor a
            // buildable piece.
            PrefabManager.Instance.AddPrefab(prefab);
            return prefab;
        }

        private static void BuildSapling(MetalCrop crop, GameObject grown)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(crop.SaplingName, "sapling_flax");
            if (prefab == null)
            {
                Logger.LogWarning($"[Furling] Could not clone sapling_flax; {crop.SaplingDisplay} not plantable.");
                return;
            }

            Recolour(prefab, crop.Tint);

            var plant = prefab.GetComponent<Plant>();
            if (plant != null && grown != null)
            {
                // With a single grown prefab, the sapling can only mature into this crop's plant.
                plant.m_grownPrefabs = new[] { grown };
                plant.m_name = crop.SaplingDisplay;
            }

            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = crop.SaplingDisplay;
                // The piece's own resources are cleared. The cost comes from the config
                // Requirements below instead: one fibre of this crop, which is returned when the
                // sapling is removed.
                piece.m_resources = new Piece.Requirement[0];
            }

            var config = new PieceConfig
            {
                Name = crop.SaplingDisplay,
                Description = DescriptionFor(crop.SaplingDisplay),
                PieceTable = PieceTables.Cultivator,
                Requirements = new[] { new RequirementConfig(crop.FlaxName, 1, 0, true) },
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, config));
        }

        private static void RegisterBerry(RockBerry berry)
        {
            // The bush's requirement names the berry by its prefab name, so the value BuildBerry
            // returns is not needed here.
            BuildBerry(berry);
            BuildBush(berry);
        }

        private static GameObject BuildBerry(RockBerry berry)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(berry.BerryName, "Cloudberry");
            if (prefab == null)
            {
                Logger.LogWarning($"[Furling] Could not clone Cloudberry; {berry.BerryDisplay} not registered.");
                return null;
            }

            Recolour(prefab, berry.Tint);

            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return null;

            var shared = drop.m_itemData.m_shared;
            shared.m_name = berry.BerryDisplay;
            shared.m_description = DescriptionFor(berry.BerryDisplay);
            // As with the dust, the berry is turned from a food into a material by zeroing every
            // food stat and its consume effect.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_foodRegen = 0f;
            shared.m_consumeStatusEffect = null;

            ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false));
            return prefab;
        }

        private static void BuildBush(RockBerry berry)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(berry.BushName, "CloudberryBush");
            if (prefab == null)
            {
                Logger.LogWarning($"[Furling] Could not clone CloudberryBush; {berry.BushDisplay} not registered.");
                return;
            }

            Recolour(prefab, berry.Tint);

            var pickable = prefab.GetComponent<Pickable>();
            // Picking the bush gives the vanilla Stone or Flint item itself, not the berry.
            var yield = PrefabManager.Cache.GetPrefab<GameObject>(berry.YieldPrefab);
            if (pickable == null || yield == null)
            {
                Logger.LogWarning($"[Furling] {berry.BushName}: no Pickable or no '{berry.YieldPrefab}'; it will drop nothing.");
            }
            else
            {
                pickable.m_itemPrefab = yield;
                pickable.m_overrideName = berry.BushDisplay;
            }

            // A Piece is added if the clone lacks one, so that the bush can appear on the
            // cultivator's table.
            var piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_name = berry.BushDisplay;
            piece.m_craftingStation = null;
            piece.m_resources = new Piece.Requirement[0];
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            // With groundOnly true and cultivatedGroundOnly false, the bush can be placed on any
            // ground, not only on cultivated soil.
            piece.m_groundOnly = true;
            piece.m_cultivatedGroundOnly = false;
            piece.m_icon = BorrowIcon(berry.YieldPrefab);

            // The planting effect is taken from the vanilla flax sapling. If that sapling or its
            // effect is missing, the bush keeps its own.
            var reference = PrefabManager.Cache.GetPrefab<Piece>("sapling_flax");
            if (reference != null && reference.m_placeEffect != null)
            {
                piece.m_placeEffect = reference.m_placeEffect;
            }

            var config = new PieceConfig
            {
                Name = berry.BushDisplay,
                Description = DescriptionFor(berry.BushDisplay),
                PieceTable = PieceTables.Cultivator,
                Icon = BorrowIcon(berry.YieldPrefab),
                Requirements = new[] { new RequirementConfig(berry.BerryName, 1, 0, true) },
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, config));
        }

        private static void AddConversions()
        {
            // Both stations are looked up once for all crops. If either is null, AddConversion
            // quietly does nothing for every crop that needs that station.
            var windmill = SmelterOn("windmill");
            var smelter = SmelterOn("smelter");

            foreach (var crop in Crops)
            {
                var flax = DropOf(crop.FlaxPrefab);
                var dust = DropOf(crop.DustPrefab);
                if (flax == null || dust == null) continue;

                // The windmill step turns fibre into dust, for example CopperFlax into CopperDust.
                AddConversion(windmill, "windmill", flax, dust);

                // The metal comes from the smelter's own entry for the ore. If CopperOre maps to a
                // copper bar there, CopperDust maps to that same bar.
                var yield = OutputFor(smelter, crop.OrePrefab);
                if (yield == null)
                {
                    Logger.LogWarning($"[Furling] The smelter has no conversion from '{crop.OrePrefab}'; " +
                        $"{crop.DustDisplay} cannot be smelted.");
                    continue;
                }
                AddConversion(smelter, "smelter", dust, yield);
            }
        }

        private static Smelter SmelterOn(string piecePrefabName)
        {
            // The stations are found by their vanilla piece prefab names in the cache.
            var piece = PrefabManager.Cache.GetPrefab<GameObject>(piecePrefabName);
            var smelter = piece != null ? piece.GetComponent<Smelter>() : null;
            if (smelter == null)
            {
                Logger.LogWarning($"[Furling] No Smelter on '{piecePrefabName}'; its half of the chain is dead.");
            }
            return smelter;
        }

        // What a smelter turns one ore into — read off its own table rather than
        // restated.
        private static ItemDrop OutputFor(Smelter smelter, string fromPrefabName)
        {
            // The first entry whose input has a GameObject named fromPrefabName wins. Entries with
            // a null input or output are passed over.
            if (smelter == null || smelter.m_conversion == null) return null;
            foreach (var conversion in smelter.m_conversion)
            {
                if (conversion != null && conversion.m_from != null && conversion.m_to != null &&
                    conversion.m_from.gameObject.name == fromPrefabName)
                {
                    return conversion.m_to;
                }
            }
            return null;
        }

        private static void AddConversion(Smelter smelter, string label, ItemDrop from, ItemDrop to)
        {
            if (smelter == null || from == null || to == null) return;
            if (smelter.m_conversion == null) smelter.m_conversion = new List<Smelter.ItemConversion>();

            // An input that already has a conversion is left as it is.
            foreach (var existing in smelter.m_conversion)
            {
                // The match is by ItemDrop reference. A second call for the same input, for
                // example from running Register again, adds nothing and keeps the first output.
                if (existing != null && existing.m_from == from) return;
            }

            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            // Each conversion that is actually added is logged once, using the display-name tokens
            // of both items.
            Logger.LogInfo($"[Furling] {label}: {from.m_itemData.m_shared.m_name} -> {to.m_itemData.m_shared.m_name}.");
        }

        /// <summary>Teaches the player every crop sapling and berry bush.</summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null) return;

            // Traverse reaches the Player methods AddKnownPiece and UpdateAvailablePiecesList by
            // name, so renaming either method in the game would break this.
            var traverse = Traverse.Create(player);
            bool added = false;

            foreach (var crop in Crops)
            {
                added |= Teach(traverse, crop.SaplingName);
            }

            foreach (var berry in Berries)
            {
                added |= Teach(traverse, berry.BushName);
            }

            // Teach reports true whenever the piece prefab exists, even if the player already knew
            // it. So the list refresh runs whenever at least one of the five pieces is registered.
            if (added) traverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        private static bool Teach(Traverse traverse, string piecePrefabName)
        {
            // This looks up prefabs registered through PrefabManager. That includes the clones
            // built above, which the vanilla-only lookups elsewhere in this class may not find.
            var prefab = PrefabManager.Instance.GetPrefab(piecePrefabName);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return false;

            traverse.Method("AddKnownPiece", new object[] { piece }).GetValue();
            return true;
        }

        private static ItemDrop DropOf(GameObject prefab)
        {
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        // Read off the vanilla item rather than restated, so a rebalance there
        // carries through.
        private static ItemDrop.ItemData.SharedData SharedOf(string prefabName)
        {
            // A null result, from a missing prefab or missing item data, lets each caller choose
            // its own fallback.
            var drop = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            return drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
        }

        private static Sprite BorrowIcon(string prefabName)
        {
            var shared = SharedOf(prefabName);
            // Only the first icon is used, and it is returned only if the array exists and that
            // icon is non-null.
            if (shared != null && shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null)
            {
                return shared.m_icons[0];
            }

            Logger.LogWarning($"[Furling] Could not borrow the icon from '{prefabName}'.");
            return null;
        }

        private static void Recolour(GameObject root, Color tint)
        {
            // The true argument includes inactive children, so hidden parts of a prefab are tinted
            // as well.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so that effects such as sparks keep their own
                // colours.
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                // Reading renderer.materials gives this renderer its own material instances. The
                // tint therefore lands on the clone, not on the vanilla shared materials.
                foreach (var material in renderer.materials)
                {
                    if (material == null) continue;
                    material.color = tint;
                    if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
                }
            }
        }
    }
}

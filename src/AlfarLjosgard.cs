/*
 * Builds the Ljosgard refinery at load time. It clones the smelter prefab, rewires the clone's
 * Smelter so Magecap becomes Sap with Jotun Puffs as fuel, and registers it as a hammer piece.
 * Every lookup is checked, and a missing prefab or component ends registration with a warning, so
 * the piece is never registered. Once the piece is registered, a density limit and a placement
 * gate restrict where it can go. Adding its name to AlfarPieces.Extra lets AlfarNexus.EnsureKnown
 * teach it to an Alfar when the local player spawns.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Ljosgard, a refinery cloned from the smelter: Magecap in,
    /// Sap out, Jotun Puffs as the fuel. Built with the hammer, only
    /// by an Alfar and only inside the area of a Nexus.
    /// </summary>
    public static class AlfarLjosgard
    {
        /// <summary>
        /// The piece's prefab name.
        /// </summary>
        public const string PieceName = "AlfarLjosgard";

        public const string PieceDisplay = "$rov_piece_alfar_ljosgard_name";

        /// <summary>
        /// Clones the smelter, configures it and registers it as a hammer
        /// piece with its density limit and its placement gate.
        /// </summary>
        public static void Register()
        {
            GameObject smelter = PrefabManager.Cache.GetPrefab<GameObject>("smelter");
            ItemDrop magecap = PrefabManager.Cache.GetPrefab<ItemDrop>("MushroomMagecap");
            ItemDrop puffs = PrefabManager.Cache.GetPrefab<ItemDrop>("MushroomJotunPuffs");
            ItemDrop sap = PrefabManager.Cache.GetPrefab<ItemDrop>("Sap");

            // All four prefabs are needed, so a missing one stops registration before any clone is
            // created.
            if (smelter == null || magecap == null || puffs == null || sap == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] The Ljosgard needs the 'smelter' piece and the Magecap, Jotun Puffs and Sap items: not registered.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, smelter);
            if (prefab == null)
            {
                return;
            }

            // This works on the clone only, so the vanilla smelter is left as it was.
            AswidBloodRefinery.StripOffensive(prefab, "Ljosgard");

            Smelter refinery = prefab.GetComponent<Smelter>();
            if (refinery == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] The cloned smelter has no Smelter component: no Ljosgard.");
                return;
            }

            refinery.m_name = PieceDisplay;

            // One sap for one Magecap, Jotun Puffs as the fuel. The
            // capacities and the pace come from the configuration.
            refinery.m_conversion = new List<Smelter.ItemConversion>
            {
                new Smelter.ItemConversion { m_from = magecap, m_to = sap }
            };
            refinery.m_fuelItem = puffs;
            refinery.m_fuelPerProduct = 1;
            // Ore and fuel share one configured capacity. With a capacity of 10, the refinery
            // holds up to 10 Magecap and 10 Jotun Puffs at once.
            refinery.m_maxOre = AlfarNexusConfig.GardCapacity.Value;
            refinery.m_maxFuel = AlfarNexusConfig.GardCapacity.Value;
            refinery.m_secPerProduct = AlfarNexusConfig.GardSecondsPerSap.Value;
            refinery.m_requiresRoof = false;
            // One unit of sap per product.
            refinery.m_spawnStack = false;
            // No windmill.
            refinery.m_windmill = null;

            AlfarConstructs.Tint(prefab, new Color(0.55f, 0.85f, 0.7f, 1f));

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] The cloned smelter has no Piece.");
                return;
            }

            // This clears the station requirement the clone inherited from the smelter. The build
            // cost comes from the PieceConfig below.
            piece.m_craftingStation = null;
            piece.m_name = PieceDisplay;
            piece.m_description = "$rov_piece_alfar_ljosgard_desc";

            // The icon is reused from the smelter's Piece. Each requirement is recoverable with no
            // per-level amount, and both mushrooms take the same configured count.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
            {
                Name = PieceDisplay,
                Description = "$rov_piece_alfar_ljosgard_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = piece.m_icon,
                Requirements = new[]
                {
                    new RequirementConfig("Bronze", AlfarNexusConfig.GardBronze.Value, 0, true),
                    new RequirementConfig("MushroomJotunPuffs", AlfarNexusConfig.GardMushrooms.Value, 0, true),
                    new RequirementConfig("MushroomMagecap", AlfarNexusConfig.GardMushrooms.Value, 0, true)
                }
            }));

            // The configured Nexus radius is used as the spacing, with a limit of 1 Ljosgard
            // within it.
            PieceDensityLimit.Register(
                PieceName, AlfarNexusConfig.NexusRadius.Value, 1, "rov_msg_build_limit_alfar_ljosgard");

            // Only an Alfar, and only inside the area of a Nexus.
            PieceDensityLimit.RegisterGate(PieceName, delegate (Player player, Vector3 position)
            {
                // The race is checked on the local player, not on the player argument, which may
                // be null and only receives the message. The race test comes first, so a non-Alfar
                // sees that message rather than the Nexus one.
                if (!AlfarRace.IsLocalAlfar())
                {
                    if (player != null) player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_only_alfar"));
                    return false;
                }

                // Any Nexus whose area covers the placement point is enough. Without one, the
                // placement is refused.
                var nexus = AlfarNexusBehaviour.Covering(position);
                if (nexus == null)
                {
                    if (player != null) player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_gard_needs_nexus"));
                    return false;
                }

                return true;
            });

            // The name is added only after every step above has succeeded, so a failed
            // registration never appears among the taught pieces.
            AlfarPieces.Extra.Add(PieceName);
        }
    }
}

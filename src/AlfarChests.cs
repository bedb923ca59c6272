/*
 * Registers the entry chest and the firewood chest through one shared routine. The routine clones
 * the game's wood chest, copies its build cost and adds Greydwarf Eyes, and renames the clone. It
 * runs the chest's own Build step, adds it to the Hammer, and registers a placement limit plus a
 * gate. The gate lets only an Alfar place it, and only inside a Nexus. Each name is also added to
 * AlfarPieces.Extra.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // The Alfr's two chest pieces, both clones of the wood chest: the
    // entry chest and the firewood chest. Only an Alfr may build them,
    // and only inside a Nexus.
    public static class AlfarChests
    {
        public const string EntryName = "AlfarInngangskista";
        public const string WoodName = "AlfarEldividarkista";

        public static void Register()
        {
            RegisterOne(
                pieceName: EntryName,
                display: "$rov_piece_alfar_inngangskista_name",
                description: "$rov_piece_alfar_inngangskista_desc",
                hoverName: "$rov_hover_alfar_inngangskista",
                tint: new Color(0.62f, 0.80f, 1.00f, 1f),
                build: AlfarInputChest.Build,
                iconResource: "AlfarInputChest_icon.png");
            RegisterOne(
                pieceName: WoodName,
                display: "$rov_piece_alfar_eldividarkista_name",
                description: "$rov_piece_alfar_eldividarkista_desc",
                hoverName: "$rov_hover_alfar_eldividarkista",
                tint: new Color(0.85f, 0.62f, 0.36f, 1f),
                build: AlfarFireChest.Build,
                iconResource: "AlfarFireChest_icon.png");
        }

        private static void RegisterOne(
            string pieceName, string display, string description,
            string hoverName, Color tint, System.Func<GameObject, bool> build,
            string iconResource)
        {
            // The wood chest must already be in Jotunn's prefab cache; if not, this chest is
            // skipped with a warning and the other is still tried.
            GameObject vanilla = PrefabManager.Cache.GetPrefab<GameObject>("piece_chest_wood");
            if (vanilla == null)
            {
                Jotunn.Logger.LogWarning(
                    $"[Alfar] No 'piece_chest_wood': the chest {pieceName} is not registered.");
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(pieceName, vanilla);
            if (clone == null)
            {
                return;
            }

            // Vanilla wood chest's own recipe, plus Greydwarf Eyes.
            var resources = new List<RequirementConfig>();
            // Copies the wood chest's cost by prefab name, skipping entries with no item, then
            // adds the configured eye count; the eye count is read once at registration.
            Piece vanillaPiece = vanilla.GetComponent<Piece>();
            if (vanillaPiece != null && vanillaPiece.m_resources != null)
            {
                foreach (Piece.Requirement req in vanillaPiece.m_resources)
                {
                    if (req.m_resItem == null)
                    {
                        continue;
                    }
                    resources.Add(new RequirementConfig(
                        req.m_resItem.gameObject.name, req.m_amount, 0, true));
                }
            }
            resources.Add(new RequirementConfig(
                "GreydwarfEye", AlfarNexusConfig.ChestEyes.Value, 0, true));

            // Each chest's container gets its own hover label.
            var container = clone.GetComponent<Container>();
            if (container != null)
            {
                // The container's name is the hover label, separate from the piece's build-menu
                // name.
                container.m_name = hoverName;
            }

            Piece piece = clone.GetComponent<Piece>();
            if (piece == null)
            {
                Jotunn.Logger.LogWarning($"[Alfar] The chest has no Piece: {pieceName}");
                return;
            }
            piece.m_name = display;
            piece.m_description = description;

            // If Build returns false, the chest is tinted and keeps the wood chest's icon. If
            // Build returns true, it uses its own PNG, falling back to the wood chest's icon when
            // that fails to load.
            Sprite icon = piece.m_icon;
            if (!build(clone))
            {
                AlfarConstructs.Tint(clone, tint);
            }
            else
            {
                icon = IconFrom(iconResource) ?? icon;
            }

            PieceManager.Instance.AddPiece(new CustomPiece(clone, fixReference: false, new PieceConfig
            {
                Name = display,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = icon,
                Requirements = resources.ToArray()
            }));
            // Limit keyed by this chest's own name, with the Nexus radius and a count of 1, so the
            // two chest kinds are limited apart.
            PieceDensityLimit.Register(
                pieceName, AlfarNexusConfig.NexusRadius.Value,
                1, "rov_msg_build_limit_alfar_chest");
            // The race check runs first, so a non-Alfar sees the race message even outside a
            // Nexus; messages are skipped when no player is passed.
            PieceDensityLimit.RegisterGate(pieceName, (player, position) =>
            {
                if (!AlfarRace.IsLocalAlfar())
                {
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center,
                            ModText.Get("rov_msg_alfar_only_alfar"));
                    }
                    return false;
                }
                if (AlfarNexusBehaviour.Covering(position) == null)
                {
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center,
                            ModText.Get("rov_msg_alfar_chest_needs_nexus"));
                    }
                    return false;
                }
                return true;
            });

            AlfarPieces.Extra.Add(pieceName);
        }

        // A PNG loaded as a sprite for the hammer-table icon.
        internal static Sprite IconFrom(string resource)
        {
            // Returns null when the texture is missing; otherwise the sprite covers the whole
            // texture with a centred pivot.
            Texture2D texture = PieceLook.LoadTexture(resource, false);
            return texture == null
                ? null
                : Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
        }
    }
}

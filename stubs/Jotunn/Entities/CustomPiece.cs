// Stand-in for the Jotunn mod library: CustomPiece (a buildable piece a mod adds to a piece table).
using System;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        public string PieceTable { get; set; }

        public string Category { get; set; }

        public PieceConfig Config { get; }

        public BepInPlugin SourceMod { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            // fixReference is ignored here, unlike in Jotunn, where it asks for mock references to
            // be fixed.
            PiecePrefab = piecePrefab;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            Config = pieceConfig;
            PieceTable = pieceConfig?.PieceTable;
            Category = pieceConfig?.Category;
            SourceMod = ModSource.FromCaller();

            if (Piece != null && pieceConfig != null)
            {
                if (pieceConfig.Name != null)
                {
                    Piece.m_name = pieceConfig.Name;
                }
                if (pieceConfig.Description != null)
                {
                    Piece.m_description = pieceConfig.Description;
                }
                if (pieceConfig.Icon != null)
                {
                    Piece.m_icon = pieceConfig.Icon;
                }
                // A name that is not one of the game's categories leaves the category unchanged
                // here. Jotunn instead adds it as a custom category.
                if (!string.IsNullOrEmpty(pieceConfig.Category)
                    && Enum.TryParse(pieceConfig.Category, true, out Piece.PieceCategory category))
                {
                    Piece.m_category = category;
                }
            }
        }

        // Requirements and crafting station, looked up once the items are registered.
        internal void Resolve()
        {
            if (Piece == null || Config == null)
            {
                return;
            }
            Piece.m_resources = RequirementConfig.GetRequirements(Config.Requirements);
            if (!string.IsNullOrEmpty(Config.CraftingStation))
            {
                Piece.m_craftingStation = PieceManager.FindCraftingStation(Config.CraftingStation);
            }
        }
    }
}

// Stand-in for the Jotunn mod library: PieceManager (mods' pieces; hands them to their piece table).
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        private static PieceManager instance;

        public static PieceManager Instance => instance ?? (instance = new PieceManager());

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        private readonly HashSet<CustomPiece> resolved = new HashSet<CustomPiece>();

        // A Harmony patch target (Postfix(CustomPiece customPiece)).
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null)
            {
                Logger.LogWarning("Cannot add a piece without a prefab.");
                return false;
            }
            if (customPiece.Piece == null)
            {
                Logger.LogWarning("Piece '" + customPiece.PiecePrefab.name + "' has no Piece component.");
                return false;
            }
            // Pieces destroyed with an earlier world (the host's reset) no longer count.
            Pieces.RemoveAll(known => known.PiecePrefab == null);
            foreach (CustomPiece known in Pieces)
            {
                if (known.PiecePrefab.name == customPiece.PiecePrefab.name)
                {
                    Logger.LogWarning("Piece '" + customPiece.PiecePrefab.name + "' was already added.");
                    return false;
                }
            }
            Pieces.Add(customPiece);
            PrefabManager.Instance.Register(customPiece.PiecePrefab);
            if (PrefabManager.VanillaPrefabsAvailable)
            {
                HandOn();
            }
            return true;
        }

        // Each piece to ZNetScene and into its piece table, with its requirements looked up.
        internal void HandOn()
        {
            if (ObjectDB.instance == null && ZNetScene.instance == null)
            {
                return;
            }
            foreach (CustomPiece piece in Pieces)
            {
                if (!resolved.Contains(piece))
                {
                    piece.Resolve();
                    resolved.Add(piece);
                }
                PrefabManager.AddToScene(piece.PiecePrefab);
                PieceTable table = FindPieceTable(piece.PieceTable);
                if (table == null)
                {
                    continue;
                }
                if (!table.m_pieces.Contains(piece.PiecePrefab))
                {
                    table.m_pieces.Add(piece.PiecePrefab);
                }
            }
        }

        // The piece table of a tool (e.g. "Hammer"): through the tool's build pieces, else a prefab
        // named like the table ("_HammerPieceTable").
        internal static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject tool = PrefabManager.Instance.GetPrefab(name);
            ItemDrop itemDrop = tool != null ? tool.GetComponent<ItemDrop>() : null;
            if (itemDrop != null && itemDrop.m_itemData?.m_shared?.m_buildPieces != null)
            {
                return itemDrop.m_itemData.m_shared.m_buildPieces;
            }
            if (tool != null && tool.GetComponent<PieceTable>() != null)
            {
                return tool.GetComponent<PieceTable>();
            }
            GameObject tablePrefab = PrefabManager.Instance.GetPrefab("_" + name + "PieceTable");
            return tablePrefab != null ? tablePrefab.GetComponent<PieceTable>() : null;
        }

        internal static CraftingStation FindCraftingStation(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null)
            {
                Logger.LogWarning("Crafting station '" + name + "' not found.");
            }
            return station;
        }
    }
}

/*
 * After Jotunn adds a custom piece, sets the usage tag on this mod's hammer pieces according to
 * their category. Misc pieces get OnlyOnSite and Crafting pieces OnlyInBuildingRange. Pieces from
 * other mods or other tables, and other categories, are left as they were.
 */
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(PieceManager), "AddPiece")]
    public static class PieceUsageTags
    {
        public static void Postfix(CustomPiece customPiece)
        {
            if (customPiece?.Piece == null || customPiece.SourceMod == null) return;
            
            // Compared with this mod's own GUID, so pieces other mods add through the same call
            // pass through untouched.
            if (customPiece.SourceMod.GUID != "com.quatetra.racesofvalheim") 
                return;

            if (customPiece.PieceTable != PieceTables.Hammer) return;

            // Any category not listed keeps whatever usage tag it already had.
            switch (customPiece.Piece.m_category)
            {
                case Piece.PieceCategory.Misc:
                    customPiece.Piece.m_usage = Piece.UsageTagFlags.OnlyOnSite;
                    break;
                case Piece.PieceCategory.Crafting:
                    customPiece.Piece.m_usage = Piece.UsageTagFlags.OnlyInBuildingRange;
                    break;
            }
        }
    }
}

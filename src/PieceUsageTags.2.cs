using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Gives this mod's own Hammer pieces a usage tag matching their category, Misc or Crafting.
    // Pieces from other mods, on other tables or in other categories are left as they are.
    [HarmonyPatch(typeof(Jotunn.Managers.PieceManager), nameof(Jotunn.Managers.PieceManager.AddPiece))]
    public static class PieceUsageTags
    {
        public static void Postfix(Jotunn.Entities.CustomPiece customPiece)
        {
            if (customPiece?.Piece == null || customPiece.SourceMod == null) return;

            if (customPiece.SourceMod.GUID != "com.quatetra.racesofvalheim") return;   // ours only
            if (customPiece.PieceTable != Jotunn.Configs.PieceTables.Hammer) return;

            switch (customPiece.Piece.m_category)
            {
                case Piece.PieceCategory.Misc:
                    customPiece.Piece.m_usage = Piece.UsageTagFlags.usage_misc;
                    break;
                case Piece.PieceCategory.Crafting:
                    customPiece.Piece.m_usage = Piece.UsageTagFlags.usage_crafting;
                    break;
            }
        }
    }
}

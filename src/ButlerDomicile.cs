/*
 * Declares the Forge and Kitchen butler families and fixed name keys for one buildable piece.
 */
using BepInEx;
using UnityEngine;
using Jotunn.Managers;

namespace RacesOfValheim
{
    public enum ButlerFamily
    {
        Forge,
        Kitchen
    }

    public static class SvermHiveNames
    {
        public const string PieceName = "SvermBroodMound";
        public const string PieceDisplayName = "$rov_piece_sverm_broodmound_name";
    }
}

using System;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // A refused placement must not count as a placed piece. A Prefix that skips Player.PlacePiece
    // leaves Player.TryPlacePiece free to report success, so the PlacePiece prefix that runs last
    // ([HarmonyPriority(Last)]) notes whether an earlier prefix skipped the original, and
    // TryPlacePiece's result is forced false for exactly that call and the flag cleared.
    [HarmonyPatch(typeof(Player), "PlacePiece",
        new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    public static class PlacementRefusalWatch
    {
        internal static bool Refused;

        [HarmonyPriority(Priority.Last)]
        public static void Prefix(bool __runOriginal)
        {
            if (!__runOriginal) Refused = true;
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class PlacementRefusalCharge
    {
        public static void Prefix() => PlacementRefusalWatch.Refused = false;

        public static void Postfix(ref bool __result)
        {
            if (PlacementRefusalWatch.Refused) __result = false;
            // Cleared either way: the next call must not inherit this call's flag.
            PlacementRefusalWatch.Refused = false;
        }
    }
}

/*
 * Lets TryPlacePiece report failure when some prefix stops PlacePiece. The watch prefix runs after
 * the other PlacePiece prefixes and sets a shared flag when one of them has cancelled the call.
 * The TryPlacePiece patch clears that flag before the call and afterwards forces the result to
 * false if it was set.
 */
using System.Linq;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(Player), "PlacePiece",
        new[]
        {
            typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool),
            typeof(bool)
        })]
    public static class PlacementRefusalWatch
    {
        internal static bool Refused;

        // Last priority, so by the time this runs the other prefixes, the density limit among
        // them, have made their decision.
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
            // Cleared again so a refusal cannot carry over into the next placement attempt.
            PlacementRefusalWatch.Refused = false;
        }
    }
}

/*
 * Tells whether a race string names one of a fixed set of races that set their own character
 * scale, so callers skip the shared size setting for them.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// the races that manage their own character scale instead of taking the shared size setting
    /// </summary>
    public static class RaceScale
    {
        private static readonly string[] SelfSizingRaces = { "Trol", "Furling", "Dvergar", "Trenta", "Alfar", "Sverm" };

        /// <summary>
        /// Matching is exact and case-sensitive. Null, empty, "Human" and unknown names give false.
        /// </summary>
        public static bool ManagesOwnScale(string race)
        {
            if (string.IsNullOrEmpty(race))
            {
                return false;
            }

            foreach (string candidate in SelfSizingRaces)
            {
                if (race == candidate)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

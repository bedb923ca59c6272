/*
 * Tells whether a race name is one of five that handle their own scale; matching is exact and
 * case-sensitive, and null or empty gives false.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // Races that set their own scale.
    public static class RaceScale
    {
        private static readonly string[] SelfSizingRaces = { "Trol", "Furling", "Dvergar", "Trenta", "Sverm" };

        public static bool ManagesOwnScale(string race)
        {
            if (string.IsNullOrEmpty(race)) return false;
            foreach (string candidate in SelfSizingRaces)
                if (race == candidate) return true;
            return false;
        }
    }
}

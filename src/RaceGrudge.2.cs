/*
 * Remembers, for each monster, the last player who hurt it for FactionsConfig.GrudgeSeconds, so
 * that race kinship does not pacify a monster its attacker has provoked. A postfix on
 * BaseAI.OnDamaged records player hits on non-player characters while hostility is enabled. Holds
 * answers whether a given monster still holds a grudge against a given player, and expired entries
 * are pruned lazily from Remember.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace RacesOfValheim
{
    public static class RaceGrudge
    {
        private struct Grudge
        {
            public ZDOID Attacker;
            public float Until;
        }

        /// <summary>
        /// Keyed by the monster's ZDOID with one attacker each, so a later hit from another player
        /// replaces the earlier grudge.
        /// </summary>
        private static readonly Dictionary<ZDOID, Grudge> grudges = new Dictionary<ZDOID, Grudge>();
        private static float lastSweep;

        private static float Duration => FactionsConfig.GrudgeSeconds;

        public static bool Holds(Character monster, Character player)
        {
            if (monster == null || player == null) return false;
            var duration = Duration;
            // A duration of zero or less turns grudges off: nothing is stored and nothing is
            // reported.
            if (duration <= 0f) return false;
            Grudge grudge;
            if (!grudges.TryGetValue(monster.GetZDOID(), out grudge)) return false;
            // Example: with 30 seconds and a hit at time 100, the grudge holds until just before
            // 130.
            if (Time.time >= grudge.Until) return false;
            return grudge.Attacker == player.GetZDOID();
        }

        public static void Remember(Character monster, Character attacker)
        {
            if (monster == null || attacker == null) return;
            var duration = Duration;
            if (duration <= 0f) return;

            grudges[monster.GetZDOID()] = new Grudge { Attacker = attacker.GetZDOID(), Until = Time.time + duration };
            Sweep();
        }

        private static void Sweep()
        {
            // Scans at most once per duration, and only when Remember runs, so stale entries can
            // stay in the dictionary until a later hit.
            if (Time.time - lastSweep < Duration) return;
            lastSweep = Time.time;

            List<ZDOID> expired = null;
            foreach (var pair in grudges)
            {
                if (Time.time >= pair.Value.Until)
                {
                    if (expired == null) expired = new List<ZDOID>();
                    expired.Add(pair.Key);
                }
            }
            if (expired == null) return;
            foreach (var key in expired) grudges.Remove(key);
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.OnDamaged))]
        public static class BaseAI_OnDamaged_Grudge_Patch
        {
            public static void Postfix(BaseAI __instance, Character attacker)
            {
                if (!FactionsConfig.Hostility) return;
                if (attacker == null || !attacker.IsPlayer()) return;

                var monster = Traverse.Create(__instance).Field<Character>("m_character").Value;
                if (monster == null || monster.IsPlayer()) return;

                RaceGrudge.Remember(monster, attacker);
            }
        }
    }
}

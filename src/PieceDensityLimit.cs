/*
 * Caps how many of a given piece may stand near a build spot, and lets a piece carry its own
 * placement rule. Register stores a radius and maximum per prefab name, and RegisterGate stores a
 * custom test; a later registration under the same name replaces the earlier one. When the local
 * player places a piece, the Harmony prefix calls Allow. The gate runs first and can refuse
 * outright. The limit then counts matching world objects within the radius by paging through
 * ZDOMan, and refuses with a centred message once the count reaches the maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    public static class PieceDensityLimit
    {
        private class Limit { public float Radius; public int Max; public string Message; }
        private static readonly Dictionary<string, Limit> Limits = new();
        //A test is free to carry its own reason for saying no
        private static readonly Dictionary<string, Func<Player, Vector3, bool>> Gates = new();

        /// <summary>
        /// Radius of a circle with the given area: r = sqrt(km² × 1,000,000 / π); 1 km² gives about
        /// 564 m.
        /// </summary>
        public static float RadiusForArea(float squareKilometres) =>
            Mathf.Sqrt(squareKilometres * 1_000_000f / Mathf.PI);

        public static void Register(
            string piecePrefabName, float radius, int max, string refusalMessage)
        {
            // A rejected registration returns before the dictionary is touched, so any earlier
            // limit for that name stays in force.
            if (string.IsNullOrEmpty(piecePrefabName) || max < 1 || radius <= 0f)
            {
                Logger.LogWarning(
                    $"[Density] Refusing a nonsense limit for '{piecePrefabName}' " +
                    $"(radius {radius}, max {max}); it will not be capped.");
                return;
            }

            Limits[piecePrefabName] = new Limit
            {
                Radius  = radius,
                Max     = max,
                Message = refusalMessage
            };
            Logger.LogInfo($"[Density] {piecePrefabName}: at most {max} within {radius:0} m.");
        }

        public static void RegisterGate(string piecePrefabName, Func<Player, Vector3, bool> gate)
        {
            if (string.IsNullOrEmpty(piecePrefabName) || gate == null)
            {
                Logger.LogWarning($"[Density] Refusing a nonsense gate for '{piecePrefabName}'.");
                return;
            }

            Gates[piecePrefabName] = gate;
            Logger.LogInfo($"[Density] {piecePrefabName}: a rule of its own runs at placement.");
        }

        //Walks every page rather than asking for one
        public static bool Gather(string prefabName, List<ZDO> into)
        {
            // Returns false only when there is no ZDOMan or no list; running out of pages still
            // counts as success.
            if (ZDOMan.instance == null || into == null) return false;

            int cursor = 0;
            // Each call appends one page to the list and advances the cursor until it reports the
            // end; the 1000-page bound stops a walk that never ends.
            for (int page = 0; page < 1000; page++)
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                        prefabName, into, ref cursor)) break;
            return true;
        }

        /// <summary>-1 when the world cannot be asked</summary>
        public static int Count(string piecePrefabName, Vector3 position, float radius)
        {
            List<ZDO> nearby = new();
            if (!Gather(piecePrefabName, nearby)) return -1;

            // Squared distances are compared to avoid a square root; the distance is in 3D, so
            // height counts too.
            float limit = radius * radius;
            int count = 0;
            foreach (ZDO zdo in nearby)
                if (zdo != null && (zdo.GetPosition() - position).sqrMagnitude <= limit) count++;
            return count;
        }

        public static bool Allow(Player player, string piecePrefabName, Vector3 position)
        {
            if (Gates.TryGetValue(piecePrefabName, out Func<Player, Vector3, bool> gate) &&
                !gate(player, position)) return false;

            if (!Limits.TryGetValue(piecePrefabName, out Limit limit)) return true;
            // Example: with a maximum of 3, placing is refused when 3 already stand within the
            // radius and allowed when there are 2.
            int count = Count(piecePrefabName, position, limit.Radius);

            //Unknown counts as fine, so a broken query never locks everyone out of building
            if (count < 0 || count < limit.Max) return true;

            if (player != null)
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get(limit.Message, count, limit.Max));
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece",
        new[]
        {
            typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool),
            typeof(bool)
        })]
    public static class PieceDensityLimitPatch
    {
        public static bool Prefix(Player __instance, Piece __0, Vector3 __1)
        {
            // Only the local player's placements are checked; __0 is the piece and __1 the
            // position, and returning false skips PlacePiece.
            if (__instance != Player.m_localPlayer) return true;
            if (__0 == null) return true;

            return PieceDensityLimit.Allow(
                __instance, Utils.GetPrefabName(__0.gameObject), __1);
        }
    }
}

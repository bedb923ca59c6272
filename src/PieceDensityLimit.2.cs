using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Limits how many of a kind of piece may stand near one another, and lets a piece carry a rule of
    // its own about where it may be placed. Both are checked before Player.PlacePiece lays the piece.
    //
    // Register(piece, radius, max, message) is "at most N within R of where this is placed";
    // RadiusForArea turns an area in km2 into that radius.
    //
    // RegisterGate(piece, gate) is a rule that is NOT a count: the gate decides from the player and
    // the position.
    public static class PieceDensityLimit
    {
        // km2 to a radius in metres, for a caller whose limit is naturally stated as an area.
        public static float RadiusForArea(float squareKilometres) =>
            Mathf.Sqrt(squareKilometres * 1000000f / Mathf.PI);
        private class Limit
        {
            public float Radius;
            public int Max;
            public string Message = null!;
        }

        private static readonly Dictionary<string, Limit> Limits = new();
        private static readonly Dictionary<string, Func<Player, Vector3, bool>> Gates = new();

        public static void Register(string piecePrefabName, float radius, int max, string refusalMessage)
        {
            if (string.IsNullOrEmpty(piecePrefabName) || max < 1 || radius <= 0f)
            {
                Jotunn.Logger.LogWarning(
                    $"[Density] Refusing a nonsense limit for '{piecePrefabName}' " +
                    $"(radius {radius}, max {max}); it will not be capped.");
                return;
            }

            Limits[piecePrefabName] = new Limit { Radius = radius, Max = max, Message = refusalMessage };
            Jotunn.Logger.LogInfo($"[Density] {piecePrefabName}: at most {max} within {radius:0} m.");
        }

        // A rule of the placement's OWN: "where is this being put". Run before the count. A gate is
        // not a count, so there is no figure for it to quote and no message to make one with; what
        // to say is the supplier's.
        public static void RegisterGate(string piecePrefabName, Func<Player, Vector3, bool> gate)
        {
            if (string.IsNullOrEmpty(piecePrefabName) || gate is null)
            {
                Jotunn.Logger.LogWarning($"[Density] Refusing a nonsense gate for '{piecePrefabName}'.");
                return;
            }

            Gates[piecePrefabName] = gate;
            Jotunn.Logger.LogInfo($"[Density] {piecePrefabName}: a rule of its own runs at placement.");
        }

        // Every ZDO of the named prefab, through the engine's own iterative scan. The loop ends when
        // the scan reports it is done, or after a fixed number of rounds. False when ZDOMan is not up.
        public static bool Gather(string prefabName, List<ZDO> into)
        {
            if (ZDOMan.instance is null || into is null) return false;

            int index = 0;
            for (int guard = 0; guard < 1000; guard++)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, into, ref index)) break;
            }

            return true;
        }

        // How many of the named prefab stand within `radius` of `position`. Returns -1 when ZDOMan is
        // not up.
        public static int Count(string piecePrefabName, Vector3 position, float radius)
        {
            List<ZDO> found = new();
            if (!Gather(piecePrefabName, found)) return -1;

            float maximumDistanceSq = radius * radius;
            int count = 0;
            foreach (ZDO zdo in found)
            {
                if (zdo is null) continue;
                if ((zdo.GetPosition() - position).sqrMagnitude <= maximumDistanceSq) count++;
            }

            return count;
        }

        // False stops Player.PlacePiece. The gate runs first; a piece registered with no limit is then
        // accepted at once, and one at its limit is refused with the registered message.
        public static bool Allow(Player player, string piecePrefabName, Vector3 position)
        {
            if (Gates.TryGetValue(piecePrefabName, out Func<Player, Vector3, bool>? gate) && !gate(player, position)) return false;

            if (!Limits.TryGetValue(piecePrefabName, out Limit? limit)) return true;

            int existing = Count(piecePrefabName, position, limit.Radius);
            if (existing < 0 || existing < limit.Max) return true;

            if (player is not null)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get(limit.Message, existing, limit.Max), 0, null);
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece",
        new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    public static class PieceDensityLimitPatch
    {
        public static bool Prefix(Player __instance, Piece __0, Vector3 __1)
        {
            if (__instance != Player.m_localPlayer || __0 is null) return true;

            // The prefab name, not the game object name: an instantiated piece is named
            // "<prefab>(Clone)".
            string prefabName = Utils.GetPrefabName(__0.gameObject);

            return PieceDensityLimit.Allow(__instance, prefabName, __1);
        }
    }
}

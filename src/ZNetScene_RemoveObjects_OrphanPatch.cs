using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Logger = Jotunn.Logger;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    ///     Stops a teleport from dragging the world load down with it.
    ///
    ///     When ZNetScene.RemoveObjects throws, the scene entries whose objects were destroyed
    ///     without going through ZNetScene are purged. If any were purged, the exception is
    ///     swallowed and the world keeps loading; otherwise it is passed on.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    public static class ZNetScene_RemoveObjects_OrphanPatch
    {
        private static int totalPurged;

        public static Exception Finalizer(Exception __exception, ZNetScene __instance)
        {
            if (__exception == null)
            {
                return null;
            }

            return Purge(__instance) > 0 ? null : __exception;
        }

        private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
        private static readonly List<ZDO> Broken = new List<ZDO>();
        private static readonly Dictionary<string, int> CountByPrefab = new Dictionary<string, int>();

        /// <returns>
        ///     how many broken entries were removed.
        /// </returns>
        private static int Purge(ZNetScene scene)
        {
            if (scene == null || InstancesField == null)
            {
                return 0;
            }

            if (!(InstancesField.GetValue(scene) is Dictionary<ZDO, ZNetView> instances))
            {
                return 0;
            }

            Broken.Clear();
            CountByPrefab.Clear();

            foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
            {
                // Entries whose view was destroyed or has lost its ZDO.
                if (pair.Value == null || pair.Value.GetZDO() == null)
                {
                    Broken.Add(pair.Key);
                }
            }

            if (Broken.Count == 0)
            {
                return 0;
            }

            int purged = Broken.Count;
            int persistent = 0;

            foreach (ZDO zdo in Broken)
            {
                string name = PrefabNameOf(zdo);
                CountByPrefab.TryGetValue(name, out int seen);
                CountByPrefab[name] = seen + 1;

                instances.Remove(zdo);

                // Temporary ZDOs this client owns are destroyed; persistent ones are world data
                // and are left alone.
                if (!zdo.Persistent && zdo.IsOwner() && ZDOMan.instance != null)
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                else if (zdo.Persistent)
                {
                    persistent++;
                }
            }

            totalPurged += purged;

            var parts = new List<string>(CountByPrefab.Count);
            foreach (KeyValuePair<string, int> pair in CountByPrefab)
            {
                parts.Add(pair.Value == 1 ? pair.Key : $"{pair.Key} x{pair.Value}");
            }

            Logger.LogWarning(
                $"[RacesOfValheim] ZNetScene.RemoveObjects threw on {purged} dead scene " +
                $"{(purged == 1 ? "entry" : "entries")} - the teleport crash. Purged: " +
                $"{string.Join(", ", parts)}. " +
                (persistent > 0 ? $"{persistent} of them had a persistent ZDO, which is world data " +
                    "and was left alone. " : "") +
                $"The world keeps loading. ({totalPurged} purged this session.) " +
                "Whoever destroyed those objects used Object.Destroy where ZNetScene.Destroy was needed.");

            Broken.Clear();
            CountByPrefab.Clear();
            return purged;
        }

        private static string PrefabNameOf(ZDO zdo)
        {
            if (zdo == null)
            {
                return "no ZDO";
            }

            int hash = zdo.GetPrefab();
            GameObject prefab = hash != 0 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            return prefab != null ? prefab.name : $"unknown prefab (hash {hash})";
        }
    }
}

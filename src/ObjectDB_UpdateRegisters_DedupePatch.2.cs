using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // ObjectDB.UpdateRegisters builds a dictionary keyed on the stable hash of each item prefab's
    // name, and two items whose names hash alike make that insert throw, which leaves ObjectDB
    // uninitialized. The repeats are dropped before it runs, keeping the first of each, and logged.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
    public static class ObjectDB_UpdateRegisters_DedupePatch
    {
        public static void Prefix(ObjectDB __instance)
        {
            if (__instance == null || __instance.m_items == null) return;

            HashSet<int> seen = new();
            List<GameObject> unique = new(__instance.m_items.Count);
            List<string> dropped = [];

            foreach (GameObject item in __instance.m_items)
            {
                if (item == null) continue;
                int hash = item.name.GetStableHashCode();
                if (seen.Add(hash)) unique.Add(item);
                else dropped.Add(item.name);
            }

            if (dropped.Count > 0)
            {
                __instance.m_items.Clear();
                __instance.m_items.AddRange(unique);
                Jotunn.Logger.LogWarning(
                    $"[RacesOfValheim] ObjectDB.m_items had {dropped.Count} duplicate-hash entr" +
                    $"{(dropped.Count == 1 ? "y" : "ies")} before UpdateRegisters: " +
                    $"{string.Join(", ", dropped)}. Dropped the repeats to avoid the crash.");
            }
        }
    }
}

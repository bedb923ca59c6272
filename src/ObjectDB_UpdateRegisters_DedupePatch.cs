/*
 * Before ObjectDB rebuilds its registries, drops any item prefab whose name gives the same stable
 * hash as an earlier one, keeping the first in list order. The list is rewritten only when
 * something was dropped, and null entries are left out of it in that case too.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    public static class ObjectDB_UpdateRegisters_DedupePatch
    {
        public static void Prefix(ObjectDB __instance)
        {
            if (__instance == null || __instance.m_items == null) return;

            HashSet<int> seenHashes = new HashSet<int>();
            List<GameObject> kept = new List<GameObject>(__instance.m_items.Count);
            List<string> dropped = new List<string>();

            foreach (GameObject item in __instance.m_items)
            {
                if (item == null) continue;
                // Compared by the name's stable hash, not the name itself, so two different names
                // that hash alike also count as repeats.
                int hash = item.name.GetStableHashCode();
                // HashSet.Add returns false for a hash already seen.
                if (seenHashes.Add(hash)) kept.Add(item);
                else dropped.Add(item.name);
            }

            if (dropped.Count > 0)
            {
                // Cleared and refilled in place, so ObjectDB keeps the same list object.
                __instance.m_items.Clear();
                __instance.m_items.AddRange(kept);
                Logger.LogWarning($"[RacesOfValheim] ObjectDB.m_items had {dropped.Count} duplicate-hash entr" + (dropped.Count == 1 ? "y" : "ies") + " before UpdateRegisters: " + string.Join(", ", dropped) + ". Dropped the repeats to avoid the crash.");
            }
        }
    }
}

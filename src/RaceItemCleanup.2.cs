/*
 * Strips claw items that belong to a race other than the player's current one. Aswid spectral
 * claws are purged first through their own routine. Each inventory item judged foreign is then
 * unequipped if worn and removed, and the count is logged.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    public static class RaceItemCleanup
    {
        public static void PurgeForeignRaceItems(Player player)
        {
            if (player == null) return;

            AswidSpectralClaw.PurgeAll(player);

            var inventory = player.GetInventory();
            if (inventory == null) return;

            // Iterates a copy, since RemoveItem changes the inventory while the loop runs.
            var all = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            int removed = 0;
            foreach (var it in all)
            {
                if (it == null) continue;
                if (!IsForeign(player, it)) continue;

                if (player.IsItemEquiped(it)) player.UnequipItem(it, false);
                inventory.RemoveItem(it);
                removed++;
            }

            if (removed > 0)
                Jotunn.Logger.LogInfo($"[RacesOfValheim] Purged {removed} foreign-race claw item(s) no longer matching this character's race.");
        }

        private static bool IsForeign(Player player, ItemDrop.ItemData item)
        {
            var owner = RaceClawSet.SetOwning(item);
            // An item owned by a claw set is foreign when that set differs from the player's.
            // Otherwise, only Sverm claws on a non-Sverm player are foreign.
            if (owner != null) return owner != RaceClawSet.For(player);

            return SvermClawSlot.IsClaws(item) && !SvermVisuals.IsSvermPlayer(player);
        }
    }
}

/*
 * Runs before the inventory grid redraws and repairs any item whose grid position lies outside the
 * inventory's width and height. Such an item is moved to an empty slot found by the inventory's
 * own private search, or removed when there is none; both cases are logged.
 */
using System.Linq;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    public static class InventoryGridSafetyPatch
    {
        public static void Prefix(InventoryGrid __instance)
        {
            // The grid's inventory is a private field, so it is read through Traverse; a grid with
            // no inventory is left alone.
            Inventory inventory = Traverse.Create(__instance).Field<Inventory>("m_inventory").Value;
            if (inventory == null) return;

            int width = inventory.GetWidth();
            int height = inventory.GetHeight();

            // ToList takes a snapshot, since RemoveItem below changes the collection being walked.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                Vector2i originalPos = item.m_gridPos;
                // Valid positions run from 0 to width-1 and 0 to height-1; on an 8x4 grid, (8,0)
                // or (3,-1) is repaired.
                if (originalPos.x < 0 || originalPos.x >= width || originalPos.y < 0 || originalPos.y >= height)
                {
                    Vector2i emptySlot = Traverse.Create(inventory).Method("FindEmptySlot", new object[] { false }).GetValue<Vector2i>();
                    // An x of -1 is read here as "no free slot".
                    if (emptySlot.x == -1)
                    {
                        inventory.RemoveItem(item);
                        Logger.LogWarning($"[InventoryGridSafety] '{item.m_shared.m_name}' was at invalid grid position " + $"{originalPos} with no empty slot to move it to; removed to stop the inventory crashing.");
                    }
                    else
                    {
                        Logger.LogWarning($"[InventoryGridSafety] '{item.m_shared.m_name}' was at invalid grid position " + $"{originalPos} (grid is {width}x{height}); moved to {emptySlot}.");
                        // Each moved item fills its slot, so the next search for a later stray
                        // item returns a different one.
                        item.m_gridPos = emptySlot;
                    }
                }
            }
        }
    }
}

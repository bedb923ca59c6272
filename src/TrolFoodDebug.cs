/*
 * Adds two Harmony patches that only write to the Jotunn log and change no game state. After every
 * Player.Update, when the instance is the local player and F8 went down this frame, it dumps the
 * native food list read by reflection, the player's TrolFoodManager.ExtraFoods entry and two
 * m_customData keys. Before Humanoid.ConsumeItem runs for the local player eating the item named
 * $item_bukeperry, it logs whether ExtraFoods already holds an entry, so the log shows the state
 * before the consume logic executes.
 */
using System.Collections.Generic;
using HarmonyLib;
using Logger = Jotunn.Logger;
using UnityEngine;
namespace RacesOfValheim;

/// <summary>
/// Temporary F8 debug helper to dump player food state.
/// </summary>
[HarmonyPatch]
public static class TrolFoodDebug
{
    [HarmonyPatch(typeof(Player), "Update")]
    [HarmonyPostfix]
    public static void Update_Postfix(Player __instance)
    {
        // Update runs for every Player instance, remote ones included, so without this guard one
        // key press would log one dump per player.
        if (__instance != Player.m_localPlayer)
            return;

        // GetKeyDown is true only on the frame the key goes down, so holding F8 logs once.
        if (Input.GetKeyDown(KeyCode.F8))
        {
            Logger.LogInfo("=== F8 TROL FOOD DEBUG ===");
            Logger.LogInfo($"IsTrol: {TrolRace.IsTrol()}");

            // Native Foods
            var nativeFoods = Traverse.Create(__instance).Field("m_foods").GetValue<List<Player.Food>>();
            // m_foods is read by name through Traverse, and a null list logs as a count of 0 and
            // skips the loop.
            Logger.LogInfo($"Native m_foods Count: {nativeFoods?.Count ?? 0}");
            if (nativeFoods != null)
            {
                for (int i = 0; i < nativeFoods.Count; i++)
                {
                    var food = nativeFoods[i];
                    // Each line pairs m_time with the item's m_foodBurnTime, for example "[0]
                    // $item_x | Time: 1200 / 1800".
                    Logger.LogInfo($"  [{i}] {food.m_item?.m_shared?.m_name} | Time: {food.m_time} / {food.m_item?.m_shared?.m_foodBurnTime}");
                }
            }

            // Trol Foods Dictionary
            if (TrolFoodManager.ExtraFoods.TryGetValue(__instance, out var trolExtra))
            {
                // The key can exist with a null value, which the ?. chains turn into a blank name
                // and time instead of an exception.
                Logger.LogInfo("ExtraFoods Dictionary has entry:");
                Logger.LogInfo($"  Name: {trolExtra?.m_item?.m_shared?.m_name}");
                Logger.LogInfo($"  Time: {trolExtra?.m_time} / {trolExtra?.m_item?.m_shared?.m_foodBurnTime}");
            }
            else
            {
                Logger.LogInfo("ExtraFoods Dictionary is EMPTY for this player.");
            }

            // Custom Data
            if (__instance.m_customData.TryGetValue("TrolFood_Prefab", out string prefab))
            {
                // Each key is logged only when present, so a missing key shows up as a missing
                // line rather than an empty value.
                Logger.LogInfo($"m_customData TrolFood_Prefab: {prefab}");
            }
            if (__instance.m_customData.TryGetValue("TrolFood_Time", out string timeStr))
            {
                Logger.LogInfo($"m_customData TrolFood_Time: {timeStr}");
            }

            Logger.LogInfo("==========================");
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ConsumeItem))]
    [HarmonyPrefix]
    public static void ConsumeItem_Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
    {
        // The item is matched by its m_shared.m_name token, and the null check on item comes
        // before m_shared is read.
        if (__instance == Player.m_localPlayer && item != null && item.m_shared.m_name == "$item_bukeperry")
        {
            Logger.LogInfo("=== BUKEPERRY CONSUMED ===");
            Logger.LogInfo($"IsTrol: {TrolRace.IsTrol()}");
            // The cast to Player holds because the first condition already required __instance to
            // be the local player.
            if (TrolFoodManager.ExtraFoods.ContainsKey((Player)__instance))
            {
                Logger.LogInfo("ExtraFoods HAS entry. Will it clear?");
            }
            else
            {
                Logger.LogInfo("ExtraFoods DOES NOT HAVE entry before clear.");
            }
            Logger.LogInfo("==========================");
        }
    }
}

/*
 * After the game builds the list of recipes a player can craft, every recipe producing the War
 * Vulture is removed for a player whose race is not allowed it.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    public static class WarVultureRecipeRacePatch
    {
        private static void Postfix(Player __instance, ref List<Recipe> available)
        {
            if (__instance == null || available == null)
            {
                return;
            }
            // An allowed race keeps the list unchanged.
            if (WarVultureConfig.RaceAllowed(WarVultureConfig.RaceOf(__instance)))
            {
                return;
            }
            available.RemoveAll(delegate (Recipe recipe)
            {
                // Recipes are matched by the name of the crafted item's prefab, so null entries
                // and other recipes stay in the list.
                return recipe != null && recipe.m_item != null && Utils.GetPrefabName(recipe.m_item.gameObject) == WarVultureItem.PrefabName;
            });
        }
    }
}

/*
 * Before the compendium dialog is set up for a non-null player, refreshes that player's race
 * compendium text so the dialog shows it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.Setup))]
    public static class CompendiumSetup_Patch
    {
        public static void Prefix(Player player)
        {
            if (player != null) RaceCompendium.UpdateCompendiumText(player);
        }
    }
}

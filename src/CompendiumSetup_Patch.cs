/*
 * Before TextsDialog.Setup runs, passes its player, when not null, to
 * RaceCompendium.UpdateCompendiumText, so that update always comes ahead of the dialog's own
 * setup.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;

namespace RacesOfValheim
{
    // --- THE COMPENDIUM FIXER ---
    [HarmonyPatch(typeof(TextsDialog), "Setup")]
    public static class CompendiumSetup_Patch
    {
        public static void Prefix(Player player)
        {
            if (player != null)
            {
                RaceCompendium.UpdateCompendiumText(player);
            }
        }
    }
}

using HarmonyLib;
using Jotunn.Utils;
using System.Linq;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class PlayerSpawnPatch
    {
        // __instance is the active live player character
        public static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                DvergarRace.MigrateLegacyRaceId(__instance);

                // Check if player has an active Fenrir Curse and restore it if needed
                if (__instance.m_customData.ContainsKey("FenrirCurse_Active") && 
                    __instance.m_customData["FenrirCurse_Active"] == "true")
                {
                    // Restore the Fenrir Curse effect instantly upon spawn
                    __instance.GetSEMan().AddStatusEffect("SE_FenrirCurse".GetStableHashCode(), true);
                }

                // ====================================================================================
                // SPAWN REFRESH FOR RACES REQUIRING WATER/VALKYRIE VISUAL SHIFTS
                // ====================================================================================
                if (__instance.m_customData.ContainsKey("Race"))
                {
                    // Check if the loaded race uses skin/eye/hair color changes on VisEquipment
                    bool requiresWaterVisualRefresh = __instance.m_customData["Race"] == "Skadi" || 
                                                      __instance.m_customData["Race"] == "Aswid" || 
                                                      __instance.m_customData["Race"] == "Furling" || 
                                                      __instance.m_customData["Race"] == "Trol" || 
                                                      __instance.m_customData["Race"] == "Draugh";

                    if (requiresWaterVisualRefresh)
                    {
                        VisEquipment visEquipment = __instance.GetComponent<VisEquipment>();
                        if (visEquipment != null)
                        {
                            // Explicitly trigger a tint/hair refresh so water shift applies flawlessly instantly upon boot
                            var updateColorsMethod = visEquipment.GetType().GetMethod("UpdateColors", 
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                            updateColorsMethod?.Invoke(visEquipment, null);
                        }
                    }
                }
                // ====================================================================================
                // Purge forged items from races you're no longer playing. Covers both sides of a
                // switch: arriving on a race, and being kicked OFF one this load (no longer a member).
                RaceItemCleanup.PurgeForeignRaceItems(__instance);

                if (!__instance.m_customData.ContainsKey("Race"))
                {
                    if (RacesOfValheim.Instance != null)
                    {
                        RacesOfValheim.Instance.ShowRaceSelectionMenu();
                    }
                }
            }
        }
    }
}

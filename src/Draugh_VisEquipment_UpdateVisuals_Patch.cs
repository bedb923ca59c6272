/*
 * A Harmony postfix on VisEquipment.UpdateVisuals, plus a public helper that resolves the race
 * string for a VisEquipment. The helper prefers the ZDO key "RacesOfValheim_Race". It falls back
 * to the player's m_customData "Race" entry when the network view is missing or invalid, and
 * returns "Human" otherwise.
 */
using HarmonyLib;
using UnityEngine;
namespace RacesOfValheim
{
    /**
    * VisEquipment.UpdateVisuals: looks up the player's committed race.**/
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class Draugh_VisEquipment_UpdateVisuals_Patch
    {
        public static string GetPlayerRace(VisEquipment visEq)
        {
            var player = visEq.GetComponent<Player>();
            if (player != null)
            {
                var nview = player.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    return nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
                }
                else if (player.m_customData != null && player.m_customData.TryGetValue("Race", out string race))
                {
                    return race;
                }
            }
            // Also returned when the component has no Player.
            return "Human";
        }

        public static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;

            if (GetPlayerRace(__instance) != "Draugh") return;
        }
    }
}

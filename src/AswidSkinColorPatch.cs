/*
 * Recolors Aswid players after each VisEquipment.UpdateColors call. Body skin is set to a pale
 * color. Hair and beard renderers become white, or near-black once the synced Aswid state is 8 or
 * more. The race comes from the networked ZDO string when the view is valid, else from
 * m_customData, defaulting to "Human". Eyes are reapplied for every player before the race check.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
    public static class AswidSkinColorPatch
    {
        // Pale white skin
        private static readonly Color SkinColor = new Color(0.96f, 0.97f, 0.98f, 1f); 
        // Bone white hair
        private static readonly Color HairColor = new Color(1.0f, 1.0f, 1.0f, 1f);

        public static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;

            var player = __instance.GetComponent<Player>();
            if (player == null) return;

            // Determinar Raça via ZDO Networking ou Local State
            string race = "Human";
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // The ZDO value takes priority, so remote players are recolored from synced data.
                race = nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
            }
            else if (player.m_customData != null && player.m_customData.TryGetValue("Race", out string localRace))
            {
                race = localRace;
            }

            AswidVisuals.ApplyEyes(player); // Reaplica as cores dos olhos se necessário

            // Non-Aswid players keep their own colors; only the eye update above applies to them.
            if (race != "Aswid") return;

            // State defaults to 0 when the ZDO is not valid
            int currentState = 0;
            // The state is read only from the ZDO, so without a valid view the hair stays white.
            if (nview != null && nview.IsValid())
            {
                currentState = nview.GetZDO().GetInt("RacesOfValheim_AswidState", 0);
            }
            
            Color currentHairColor = (currentState >= 8) ? new Color(0.02f, 0.02f, 0.02f, 1f) : HairColor;

            // Apply Skin Color explicitly to body
            if (__instance.m_bodyModel != null && __instance.m_bodyModel.material != null)
            {
                // The body's "_SkinColor" property carries the skin tint.
                __instance.m_bodyModel.material.SetColor("_SkinColor", SkinColor);
            }

            // Recuperar e colorir o cabelo
            var hairInstance = Traverse.Create(__instance).Field("m_hairItemInstance").GetValue<GameObject>();
            if (hairInstance != null)
            {
                // Every active child renderer of the hair item is tinted, since a hair model can
                // have several.
                var renderers = hairInstance.GetComponentsInChildren<Renderer>();
                foreach (var rend in renderers)
                {
                    // Renderer.material returns a per-renderer instance, so only this player's
                    // hair changes.
                    if (rend.material != null)
                    {
                        rend.material.SetColor("_SkinColor", currentHairColor);
                    }
                }
            }

            // Recuperar e colorir a barba
            var beardInstance = Traverse.Create(__instance).Field("m_beardItemInstance").GetValue<GameObject>();
            if (beardInstance != null)
            {
                var renderers = beardInstance.GetComponentsInChildren<Renderer>();
                foreach (var rend in renderers)
                {
                    if (rend.material != null)
                    {
                        rend.material.SetColor("_SkinColor", currentHairColor);
                    }
                }
            }
        }
    }
}

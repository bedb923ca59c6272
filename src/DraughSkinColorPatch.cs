/*
 * A Harmony postfix on VisEquipment.UpdateColors that recolours Draugh player models after the
 * game has applied its own colours. It resolves the race, then sets the body material's _SkinColor
 * to green. While Undying Will is active on the local player, it switches that material to alpha
 * blending with a half-transparent green. It first saves the material's blend settings in a
 * dictionary keyed by material, and restores them on a later call once the state ends. Hair and
 * beard renderers that have a _SkinColor property get one greyed colour derived from the chosen
 * hair colour.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using RacesOfValheim;
namespace RacesOfValheim
{
    /**
    * "Colour Palette": after VisEquipment.UpdateColors, a committed Draugh player gets a green skin
    * tone and hair/beard turned mostly grey (the chosen colour lerped 75% toward its luminance grey,
    * then darkened to 70%), regardless of the chosen colour.
    *
    * Reads the committed race from the player's ZDO ("RacesOfValheim_Race") and falls back to the
    * player's own m_customData only when no valid ZNetView exists yet.
    */
    [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
    public static class DraughSkinColorPatch
    {
        /// <summary>
        /// Blend settings of a skin material from before it was made transparent, kept so the
        /// opaque look can be put back.
        /// </summary>
        private class SavedSkinState
        {
            public string renderType;
            public int srcBlend, dstBlend, zWrite, renderQueue;
            public bool alphaTest, alphaBlend, alphaPremultiply;
        }

        /// <summary>
        /// Keyed by material instance. An entry exists only while that material is in its
        /// transparent state: it is added on the first undying update and removed when the settings
        /// are restored.
        /// </summary>
        private static readonly Dictionary<Material, SavedSkinState> savedSkinStates = new Dictionary<Material, SavedSkinState>();

        /// <summary>
        /// Maps a saved boolean back onto a shader keyword.
        /// </summary>
        private static void SetKeyword(Material mat, string keyword, bool on)
        {
            if (on) mat.EnableKeyword(keyword);
            else mat.DisableKeyword(keyword);
        }

        public static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;
            var player = __instance.GetComponent<Player>();
            if (player == null) return;

            // Defaults to "Human" when neither source has a race. The ZDO is read when the network
            // view is valid; otherwise m_customData is used.
            string race = "Human";
            var nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                race = nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
            }
            else if (player.m_customData != null
                && player.m_customData.TryGetValue("Race", out string legacyRace))
            {
                race = legacyRace;
            }
            if (race != "Draugh") return;

            // Reading Renderer.material gives the renderer its own material instance, so blend and
            // colour changes stay on this model.
            var skinMat = __instance.m_bodyModel != null ? __instance.m_bodyModel.material : null;
            if (skinMat != null)
            {
                var skinColor = new Color(0.25f, 0.40f, 0.28f, 1f);
                // While Undying Will is active the local player's skin turns translucent green.
                if (DraughRace.isUndying && player == Player.m_localPlayer)
                {
                    skinColor = new Color(0.2f, 1f, 0.2f, 0.5f);
                    // Saved only once, because later calls while still undying would otherwise
                    // record the already-transparent settings as the originals.
                    if (!savedSkinStates.ContainsKey(skinMat))
                    {
                        savedSkinStates[skinMat] = new SavedSkinState
                        {
                            renderType = skinMat.GetTag("RenderType", false),
                            srcBlend = skinMat.GetInt("_SrcBlend"),
                            dstBlend = skinMat.GetInt("_DstBlend"),
                            zWrite = skinMat.GetInt("_ZWrite"),
                            renderQueue = skinMat.renderQueue,
                            alphaTest = skinMat.IsKeywordEnabled("_ALPHATEST_ON"),
                            alphaBlend = skinMat.IsKeywordEnabled("_ALPHABLEND_ON"),
                            alphaPremultiply = skinMat.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON")
                        };
                    }
                    // Switches the tag, blend factors, ZWrite and alpha keywords to alpha
                    // blending. The Transparent queue makes the skin draw after opaque geometry.
                    skinMat.SetOverrideTag("RenderType", "Transparent");
                    skinMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    skinMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    skinMat.SetInt("_ZWrite", 0);
                    skinMat.DisableKeyword("_ALPHATEST_ON");
                    skinMat.EnableKeyword("_ALPHABLEND_ON");
                    skinMat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    skinMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                }
                else if (savedSkinStates.TryGetValue(skinMat, out SavedSkinState saved))
                {
                    skinMat.SetOverrideTag("RenderType", saved.renderType);
                    skinMat.SetInt("_SrcBlend", saved.srcBlend);
                    skinMat.SetInt("_DstBlend", saved.dstBlend);
                    skinMat.SetInt("_ZWrite", saved.zWrite);
                    SetKeyword(skinMat, "_ALPHATEST_ON", saved.alphaTest);
                    SetKeyword(skinMat, "_ALPHABLEND_ON", saved.alphaBlend);
                    SetKeyword(skinMat, "_ALPHAPREMULTIPLY_ON", saved.alphaPremultiply);
                    skinMat.renderQueue = saved.renderQueue;
                    savedSkinStates.Remove(skinMat);
                }
                // Runs on every call for a Draugh, including right after a restore.
                skinMat.SetColor("_SkinColor", skinColor);
            }

            var visTraverse = Traverse.Create(__instance);
            // The chosen hair colour is stored as a Vector3 and read through Traverse.
            var hairColorVec = visTraverse.Field("m_hairColor").GetValue<Vector3>();
            var chosenColor = new Color(hairColorVec.x, hairColorVec.y, hairColorVec.z);
            // Uses the Rec. 601 luma weights. For pure red (1,0,0) the luminance is 0.299; a 75%
            // lerp gives (0.474, 0.224, 0.224), and darkening to 70% gives about (0.332, 0.157,
            // 0.157).
            float greyscale = 0.299f * chosenColor.r + 0.587f * chosenColor.g + 0.114f * chosenColor.b;
            var grey = Color.Lerp(chosenColor, new Color(greyscale, greyscale, greyscale), 0.75f) * 0.7f;
            // Multiplying by 0.7 also scaled alpha to 0.7, so alpha is reset to opaque.
            grey.a = 1f;

            // The single hair instance and the list of hair instances are both checked, and beards
            // are handled the same way below.
            var hairItemInstance = visTraverse.Field("m_hairItemInstance").GetValue<GameObject>();
            if (hairItemInstance != null)
            {
                foreach (var hairRenderer in hairItemInstance.GetComponentsInChildren<Renderer>())
                {
                    // Only materials with a _SkinColor property are tinted. Reading .material
                    // again gives each renderer its own instance.
                    if (hairRenderer.material != null && hairRenderer.material.HasProperty("_SkinColor"))
                        hairRenderer.material.SetColor("_SkinColor", grey);
                }
            }

            var hairItemInstances = visTraverse.Field("m_hairItemInstances").GetValue<List<GameObject>>();
            if (hairItemInstances != null)
            {
                foreach (var multipleHairInstance in hairItemInstances)
                {
                    // Null entries in the list are skipped.
                    if (multipleHairInstance == null) continue;
                    foreach (var hairRenderer in multipleHairInstance.GetComponentsInChildren<Renderer>())
                    {
                        if (hairRenderer.material != null && hairRenderer.material.HasProperty("_SkinColor"))
                            hairRenderer.material.SetColor("_SkinColor", grey);
                    }
                }
            }

            // Beards get the same grey as the hair.
            var beardItemInstance = visTraverse.Field("m_beardItemInstance").GetValue<GameObject>();
            if (beardItemInstance != null)
            {
                foreach (var beardRenderer in beardItemInstance.GetComponentsInChildren<Renderer>())
                {
                    if (beardRenderer.material != null && beardRenderer.material.HasProperty("_SkinColor"))
                        beardRenderer.material.SetColor("_SkinColor", grey);
                }
            }

            var beardItemInstances = visTraverse.Field("m_beardItemInstances").GetValue<List<GameObject>>();
            if (beardItemInstances != null)
            {
                foreach (var multipleBeardInstance in beardItemInstances)
                {
                    if (multipleBeardInstance == null) continue;
                    foreach (var beardRenderer in multipleBeardInstance.GetComponentsInChildren<Renderer>())
                    {
                        if (beardRenderer.material != null && beardRenderer.material.HasProperty("_SkinColor"))
                            beardRenderer.material.SetColor("_SkinColor", grey);
                    }
                }
            }
        }
    }
}

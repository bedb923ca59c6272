/*
 * Works out each player's race and attaches or removes a crown mesh on that player's head bone.
 * The race comes from the player's networked ZDO when it is set and from local custom data
 * otherwise, so remote players can be recognised too. The crown is a stripped copy of a trophy
 * prefab, resolved once and cached. It is parented to the head bone of the body model, placed by
 * config offsets and switched to a different shader. ApplyCrown can be called repeatedly: it adds
 * a crown only when none is present and removes it once the player is no longer a living Trenta.
 */
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace RacesOfValheim
{
    public static class TrentaVisuals
    {
        private const string CrownName = "TrentaCrown";

        private static GameObject cachedCrownVisual;
        private static bool crownResolved;

        /// <summary>
        /// Returns "Human" for a null player or when neither source holds a race. A non-empty ZDO
        /// value takes precedence over the custom data.
        /// </summary>
        public static string GetPlayerRace(Player player)
        {
            if (player == null)
            {
                return "Human";
            }

            ZNetView zNetView = player.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                string netRace = zNetView.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(netRace))
                {
                    return netRace;
                }
            }

            string localRace;
            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out localRace))
            {
                return localRace;
            }

            return "Human";
        }

        public static bool IsTrentaPlayer(Player player)
        {
            return GetPlayerRace(player) == "Trenta";
        }

        public static void ApplyCrown(Player player)
        {
            VisEquipment visEq = player != null ? player.GetComponent<VisEquipment>() : null;
            if (visEq == null)
            {
                return;
            }

            // Dead players lose the crown, the same as non-Trenta players.
            if (IsTrentaPlayer(player) && !player.IsDead())
            {
                EnsureCrown(visEq);
            }
            else
            {
                RemoveCrown(visEq);
            }
        }

        private static void EnsureCrown(VisEquipment visEq)
        {
            if (visEq.m_bodyModel == null || visEq.m_bodyModel.bones == null)
            {
                return;
            }

            Transform head = FindBoneByName(visEq.m_bodyModel.bones, "Head");
            if (head == null)
            {
                return;
            }

            // A child with the crown name means one was already added, so repeated calls do not
            // stack crowns.
            if (head.Find(CrownName) != null)
            {
                return;
            }

            GameObject crown = ResolveCrownVisual();
            if (crown == null)
            {
                return;
            }

            // The source is deactivated while it is copied, so the copy starts inactive and its
            // scripts do not wake before StripComponents removes them. The source's own active
            // state is restored right after.
            bool wasActive = crown.activeSelf;
            crown.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(crown, head, false);
            crown.SetActive(wasActive);
            instance.name = CrownName;
            // StripComponents uses DestroyImmediate, so the parts are gone before the copy is
            // activated on the next line.
            StripComponents(instance);
            instance.SetActive(true);

            instance.transform.localPosition = TrentaConfig.CrownOffsetPosition;
            instance.transform.localRotation = Quaternion.Euler(TrentaConfig.CrownOffsetRotation);
            instance.transform.localScale = Vector3.one * TrentaConfig.CrownScale;

            ApplyDitherShader(instance);
        }

        private static void RemoveCrown(VisEquipment visEq)
        {
            if (visEq.m_bodyModel == null || visEq.m_bodyModel.bones == null)
            {
                return;
            }

            Transform head = FindBoneByName(visEq.m_bodyModel.bones, "Head");
            Transform crown = head != null ? head.Find(CrownName) : null;
            if (crown == null)
            {
                return;
            }

            // Destroy takes effect only at the end of the frame. The rename makes head.Find miss
            // the dying object, so an EnsureCrown in the same frame adds a new crown instead of
            // returning early.
            crown.name = CrownName + "_Removed";
            UnityEngine.Object.Destroy(crown.gameObject);
        }

        private static GameObject ResolveCrownVisual()
        {
            // A failed lookup is remembered too, so the warning is logged once and the result
            // stays null for the session.
            if (crownResolved)
            {
                return cachedCrownVisual;
            }

            crownResolved = true;

            ItemDrop crownDrop = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyGreydwarfShaman");
            if (crownDrop == null)
            {
                Jotunn.Logger.LogWarning("[Trenta] Prefab 'TrophyGreydwarfShaman' not found; no crown.");
                return null;
            }

            // Caches the prefab's root object, which is used only as the source to instantiate
            // from.
            cachedCrownVisual = crownDrop.gameObject;

            Jotunn.Logger.LogInfo("[Trenta] Crown source resolved to 'TrophyGreydwarfShaman'.");
            return cachedCrownVisual;
        }

        /// <summary>
        /// Removes scripts, LOD groups, rigidbodies and colliders from the copy, including inactive
        /// children, leaving transforms and rendering parts.
        /// </summary>
        private static void StripComponents(GameObject obj)
        {
            foreach (MonoBehaviour components in obj.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(components);
            }

            foreach (LODGroup group in obj.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(group);
            }

            foreach (Rigidbody rb in obj.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }

            foreach (Collider col in obj.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
        }

        private static void ApplyDitherShader(GameObject obj)
        {
            // If the shader cannot be found, the crown keeps its original materials.
            Shader ditherShader = Shader.Find("Custom/Creature");
            if (ditherShader == null)
            {
                return;
            }

            foreach (Renderer ren in obj.GetComponentsInChildren<Renderer>(true))
            {
                // Reading material gives each renderer its own material instance, so changing the
                // shader leaves the prefab's shared material untouched.
                if (ren.material != null)
                {
                    ren.material.shader = ditherShader;
                }
            }
        }

        /// <summary>
        /// Tries an exact name match first, then a case-insensitive pass that also accepts either
        /// name containing the other. For example, with bones "Spine" and "mixamorig:Head", the
        /// first pass fails and the second returns "mixamorig:Head". In both passes the first match
        /// in array order wins.
        /// </summary>
        private static Transform FindBoneByName(Transform[] bones, string targetBoneName)
        {
            if (bones == null || string.IsNullOrEmpty(targetBoneName))
            {
                return null;
            }

            foreach (Transform bone in bones)
            {
                if (bone != null && bone.name == targetBoneName)
                {
                    return bone;
                }
            }

            string lowerTarget = targetBoneName.ToLower();
            foreach (Transform bone in bones)
            {
                if (bone == null)
                {
                    continue;
                }

                string boneName = bone.name.ToLower();
                if (boneName == lowerTarget || boneName.Contains(lowerTarget) || lowerTarget.Contains(boneName))
                {
                    return bone;
                }
            }

            return null;
        }
    }
}

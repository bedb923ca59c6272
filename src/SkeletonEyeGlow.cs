using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // Copies the glow effect objects (lights, particle systems and eye meshes) of a
    // model onto the player's skeleton, each under the matching bone at its
    // authored local offset.
    public static class SkeletonEyeGlow
    {
        const string Prefix = "SkeletonEyeFX_";

        public static void Apply(VisEquipment vis, string modelName)
        {
            Transform[] bones = GetBones(vis);
            if (bones == null || string.IsNullOrEmpty(modelName)) return;

            // Copies of the same model that are still in place are kept instead of
            // stacking one more on every call; copies of other models are removed.
            string keepPrefix = Prefix + modelName.Length + "_" + modelName + "_";
            if (Sweep(bones, keepPrefix)) return;

            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(modelName);
            if (source == null) return;

            LogSourceEffectsOnce(modelName, source);

            foreach (GameObject effect in CollectEffects(source))
            {
                Transform parent = ResolveParentBone(bones, effect.transform);
                if (parent == null)
                    continue;
                Clone(effect, parent, keepPrefix);
            }
        }

        // Removes every copy.
        public static void Clear(VisEquipment vis)
        {
            Transform[] bones = GetBones(vis);
            if (bones != null)
                Sweep(bones, null);
        }

        static Transform[] GetBones(VisEquipment vis)
        {
            if (vis == null || vis.m_bodyModel == null) return null;
            return vis.m_bodyModel.bones;
        }

        // Destroy the clones of the given model, or all of them when keepPrefix is
        // null. Returns whether anything matching was found.
        static bool Sweep(Transform[] bones, string keepPrefix)
        {
            bool found = false;
            foreach (Transform bone in bones)
            {
                if (bone == null) continue;
                for (int i = bone.childCount - 1; i >= 0; i--)
                {
                    Transform child = bone.GetChild(i);
                    if (!child.name.StartsWith(Prefix)) continue;
                    if (keepPrefix != null && child.name.StartsWith(keepPrefix)) { found = true; continue; }

                    child.name = child.name + "_Removed";
                    Object.Destroy(child.gameObject);
                }
            }
            return found;
        }

        // The top effect objects are taken by what they are: everything bearing a
        // Light or a ParticleSystem, plus meshes named as eyes. Children of an
        // object already taken are not taken on their own, since they travel with
        // their parent.
        static List<GameObject> CollectEffects(GameObject source)
        {
            List<GameObject> roots = new List<GameObject>();
            HashSet<Transform> taken = new HashSet<Transform>();
            Transform[] all = source.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all)
            {
                if (!IsEffect(t))
                    continue;

                bool inside = false;
                for (Transform up = t.parent; up != null; up = up.parent)
                    if (taken.Contains(up)) { inside = true; break; }
                if (inside)
                    continue;

                taken.Add(t);
                roots.Add(t.gameObject);
            }
            return roots;
        }

        static bool IsEffect(Transform t)
        {
            if (t.GetComponent<Light>() != null) return true;
            if (t.GetComponent<ParticleSystem>() != null) return true;
            return t.name.ToLower().Contains("eye") && t.GetComponent<MeshRenderer>() != null;
        }

        // Walk up to the first ancestor that has a matching bone on the skeleton.
        static Transform ResolveParentBone(Transform[] bones, Transform effect)
        {
            for (Transform up = effect.parent; up != null; up = up.parent)
            {
                Transform bone = SkeletonPatches.VisEquipment_UpdateVisuals_Patch.FindBoneByName(bones, up.name);
                if (bone != null)
                    return bone;
            }
            return null;
        }

        static void Clone(GameObject source, Transform parentBone, string namePrefix)
        {
            GameObject clone = SkeletonVisuals.BorrowEffect(source, parentBone, namePrefix + source.name, true, "Skeleton");
            if (clone == null) return;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
        }

        // Logged once per model, listing what the model carries.
        static readonly HashSet<string> loggedModels = new HashSet<string>();

        static void LogSourceEffectsOnce(string modelName, GameObject source)
        {
            if (!loggedModels.Add(modelName)) return;
            Jotunn.Logger.LogInfo($"[Skeleton] Eye glow: reading '{modelName}'.");
            int found = 0;
            foreach (Transform t in source.GetComponentsInChildren<Transform>(true))
            {
                Light light = t.GetComponent<Light>();
                if (light != null)
                {
                    found++;
                    Jotunn.Logger.LogInfo($"[Skeleton]   Light '{t.name}' under '{(t.parent != null ? t.parent.name : "-")}' " +
                        $"color={light.color} intensity={light.intensity:F2} range={light.range:F2} " +
                        $"active={t.gameObject.activeSelf}");
                }
                ParticleSystem ps = t.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    found++;
                    Jotunn.Logger.LogInfo($"[Skeleton]   ParticleSystem '{t.name}' under '{(t.parent != null ? t.parent.name : "-")}' " +
                        $"startColor={ps.main.startColor.color} active={t.gameObject.activeSelf}");
                }
                MeshRenderer mr = t.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    found++;
                    Jotunn.Logger.LogInfo($"[Skeleton]   MeshRenderer '{t.name}' under '{(t.parent != null ? t.parent.name : "-")}' " +
                        $"material='{(mr.sharedMaterial != null ? mr.sharedMaterial.name : "none")}' " +
                        $"active={t.gameObject.activeSelf}");
                }
            }
            if (found == 0)
                Jotunn.Logger.LogInfo("[Skeleton]   no lights, particles or loose meshes at all.");
            foreach (SkinnedMeshRenderer smr in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (Material mat in smr.sharedMaterials)
                {
                    if (mat == null) continue;
                    string emission = mat.HasProperty("_EmissionColor") ? mat.GetColor("_EmissionColor").ToString() : "no _EmissionColor";
                    Jotunn.Logger.LogInfo($"[Skeleton]   skin '{smr.name}' material '{mat.name}' shader '{mat.shader?.name}' " +
                        $"emission={emission} keyword={mat.IsKeywordEnabled("_EMISSION")}");
                }
            }
        }
    }
}

namespace RacesOfValheim
{
    using System;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using Logger = Jotunn.Logger;
    using UnityEngine;

    /// <summary>
    ///     The War Vulture mount's model: a copy of the 'Volture' creature stripped down to its
    ///     renderers, bones and animator, cloned onto the rider when the mount is summoned.
    /// </summary>
    public static class WarVultureVisual
    {
        private const string SourcePrefab = "Volture";
        private const string Label        = "WarVulture";

        private const string FlyingParam = "flying";
        private const string GroundParam = "onGround";
        private const string SpeedParam  = "forward_speed";

        public static bool Ready => template != null;

        private static GameObject template;

        /// <summary>
        ///     Builds the template once from the cached 'Volture' prefab. If any script survives
        ///     the strip, the template is thrown away and the mount will not summon.
        /// </summary>
        public static void BuildTemplate()
        {
            if (template != null)
            {
                return;
            }

            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(SourcePrefab);

            if (source == null)
            {
                Logger.LogWarning($"[{Label}] No '{SourcePrefab}' prefab to copy; the mount will refuse to summon rather than put an invisible rider in the sky.");
                return;
            }

            GameObject holder = new GameObject($"{Label}Template");
            holder.SetActive(false);
            GameObject.DontDestroyOnLoad(holder);

            GameObject copy = GameObject.Instantiate(source, holder.transform);
            copy.name = $"{SourcePrefab}Model";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale    = Vector3.one;

            int destroyRefusals = StripToRenderers(copy);
            int surviving       = CountBehaviours(copy);

            if (surviving > 0)
            {
                // A half-stripped creature is a live animal, not a model, so it is not kept.
                Logger.LogError(
                    $"[{Label}] {surviving} script(s) survived the strip on '{SourcePrefab}' " +
                    $"({destroyRefusals} destroy calls were refused). The template is being thrown " +
                    $"away and the War Vulture will not summon - a half-stripped creature prefab is " +
                    $"a live animal, not a model.");

                UnityEngine.Object.DestroyImmediate(holder);
                return;
            }

            PrepareAnimator(copy);
            templateSize = Mathf.Max(0.01f, LargestDimension(copy));
            template     = copy;
        }

        /// <summary>
        ///     Removes everything that is not the model, repeating until a pass removes nothing
        ///     (at most six passes). Returns how many components the last pass could not remove.
        /// </summary>
        private static int StripToRenderers(GameObject copy)
        {
            int refused = 0;

            for (int pass = 0; pass < 6; pass++)
            {
                bool changed = false;
                refused = 0;

                foreach (Component component in copy.GetComponentsInChildren<Component>(true))
                {
                    if (component == null || IsKept(component))
                    {
                        continue;
                    }

                    if (ModelBorrow.IsRequired(component))
                    {
                        refused++;
                        continue;
                    }

                    UnityEngine.Object.DestroyImmediate(component);

                    if (component == null)
                    {
                        changed = true;
                    }
                    else
                    {
                        refused++;
                    }
                }

                if (!changed)
                {
                    break;
                }
            }

            return refused;
        }

        /// <summary>
        ///     The components that make up the body: transforms, meshes, the animator and LOD groups.
        /// </summary>
        private static bool IsKept(Component component)
        {
            return component is Transform ||
                   component is MeshFilter ||
                   component is MeshRenderer ||
                   component is SkinnedMeshRenderer ||
                   component is Animator ||
                   component is LODGroup;
        }

        /// <summary>
        ///     Counts every script that survived the strip, skipping missing ones.
        /// </summary>
        private static int CountBehaviours(GameObject copy)
        {
            int count = 0;

            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        ///     An Animator left at its default culling mode stops updating whenever its renderers
        ///     are not visible, so it is set to always animate.
        /// </summary>
        private static void PrepareAnimator(GameObject copy)
        {
            Animator animator = copy.GetComponentInChildren<Animator>(true);

            if (animator == null)
            {
                Logger.LogWarning($"[WarVulture] The stripped '{SourcePrefab}' has no Animator, so the bird will hang in its bind pose - wings out, legs straight.");
                return;
            }

            animator.applyRootMotion = false;
            animator.cullingMode     = AnimatorCullingMode.AlwaysAnimate;
            animator.fireEvents      = false;
            animator.enabled         = true;
        }

        /// <summary>
        ///     Instantiates the template onto the player and returns the rig that drives it, or
        ///     null if the template is gone.
        /// </summary>
        public static WarVultureRig Spawn(Transform rider, string holderName)
        {
            if (template == null || rider == null)
            {
                return null;
            }

            GameObject holder = new GameObject(holderName);
            holder.transform.SetParent(rider, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;

            GameObject model = GameObject.Instantiate(template, holder.transform);
            model.name                  = "model";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale    = Vector3.one * (WarVultureConfig.MountSize.Value / templateSize);
            model.SetActive(true);

            WarVultureRig rig = holder.AddComponent<WarVultureRig>();
            rig.Bind(rider, model);

            return rig;
        }

        /// <summary>
        ///     Drives the vulture's three flight parameters. Each one is checked against the
        ///     controller by name and type first, because setting a parameter that does not exist
        ///     logs an error every frame and silently does nothing.
        /// </summary>
        public static void Drive(Animator animator, float forwardSpeed)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return;
            }

            if (Has(animator, FlyingParam, AnimatorControllerParameterType.Bool))
            {
                animator.SetBool(FlyingParam, true);
            }

            if (Has(animator, GroundParam, AnimatorControllerParameterType.Bool))
            {
                animator.SetBool(GroundParam, false);
            }

            if (Has(animator, SpeedParam, AnimatorControllerParameterType.Float))
            {
                animator.SetFloat(SpeedParam, forwardSpeed);
            }
        }

        private static bool Has(Animator animator, string name, AnimatorControllerParameterType type)
        {
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type == type && parameter.name == name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Finds the body bone to pin the rider's feet to, by config name first and then by
        ///     the candidates below.
        /// </summary>
        public static Transform FindSeatBone(GameObject model)
        {
            if (model == null)
            {
                return null;
            }

            Transform[] bones = model.GetComponentsInChildren<Transform>(true);
            string wanted = WarVultureConfig.SeatBone.Value;

            if (!string.IsNullOrEmpty(wanted))
            {
                Transform exact = Match(bones, wanted);

                if (exact != null)
                {
                    return exact;
                }

                Logger.LogWarning($"[WarVulture] No bone matching '{wanted}' on the vulture; falling back to the automatic pick. The bone list is in the log from startup.");
            }

            foreach (string needle in new[] { "spine", "chest", "back", "torso", "body", "pelvis", "hip", "root" })
            {
                Transform found = Match(bones, needle);

                if (found != null)
                {
                    return found;
                }
            }

            // No match at all: the rig places the model's root at the seat point instead.
            return null;
        }

        /// <summary>
        ///     Returns the last bone, in hierarchy order, whose name contains the needle.
        /// </summary>
        private static Transform Match(Transform[] bones, string needle)
        {
            Transform deepest = null;

            foreach (Transform bone in bones)
            {
                if (bone.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    deepest = bone;
                }
            }

            return deepest;
        }

        /// <summary>
        ///     The template's largest dimension, used to scale each clone to the configured mount size.
        /// </summary>
        private static float templateSize = 1f;

        /// <summary>
        ///     Measures the mesh bounds of every renderer in the model's own space and returns
        ///     the largest side, or 1 if there is nothing to measure.
        /// </summary>
        private static float LargestDimension(GameObject model)
        {
            bool found   = false;
            Bounds bounds = new Bounds();

            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = renderer is SkinnedMeshRenderer skinned
                    ? skinned.sharedMesh
                    : renderer.GetComponent<MeshFilter>()?.sharedMesh;

                if (mesh == null)
                {
                    continue;
                }

                Bounds local = mesh.bounds;
                Matrix4x4 toModel = model.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;

                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = toModel.MultiplyPoint3x4(local.center + new Vector3(
                        (corner & 1) == 0 ? -local.extents.x : local.extents.x,
                        (corner & 2) == 0 ? -local.extents.y : local.extents.y,
                        (corner & 4) == 0 ? -local.extents.z : local.extents.z));

                    if (!found)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        found  = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }

            return found ? Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) : 1f;
        }
    }

    /// <summary>
    ///     Lives on the mount's holder object: it drives the model's animator and keeps the
    ///     model's seat on the rider every frame.
    /// </summary>
    public class WarVultureRig : MonoBehaviour
    {
        private Transform rider;
        private Transform model;
        private Transform seatBone;
        private Animator  animator;

        public void Bind(Transform rider, GameObject model)
        {
            this.rider   = rider;
            this.model   = model.transform;
            seatBone     = WarVultureVisual.FindSeatBone(model);
            animator     = model.GetComponentInChildren<Animator>(true);
        }

        public void Drive(float forwardSpeed)
        {
            WarVultureVisual.Drive(animator, forwardSpeed);
        }

        private void LateUpdate()
        {
            if (rider == null || model == null)
            {
                return;
            }

            Vector3 target = rider.position
                + rider.rotation * new Vector3(0f, WarVultureConfig.SeatNudgeY.Value, WarVultureConfig.SeatNudgeZ.Value);

            if (seatBone != null)
            {
                // Move the whole model so that the chosen bone lands on the seat point, which
                // keeps the skinning intact: only the root moves, every bone moves with it.
                model.position += target - seatBone.position;
            }
            else
            {
                model.position = target;
            }
        }
    }
}

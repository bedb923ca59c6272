/*
 * Copies another prefab's model under a new holder object on a parent and turns it into pure
 * visuals of a chosen size. Attach builds an inactive holder, instantiates the source into it,
 * strips behaviours, colliders, rigidbodies and network views, and can delete inactive children.
 * FitAndGround then scales the copy so its longest side equals targetSize, and shifts it so it is
 * centred horizontally with its base on the holder's origin. TryMeasure and Encapsulate sum mesh
 * bounds in the holder's space, and HeightOf reuses them. The holder is activated only at the end.
 */
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    public static class ModelBorrow
    {
        /// <summary>
        /// Looks the prefab up by name in Jotunn's prefab cache; when it is missing, an empty
        /// holder at the requested position is still returned, so callers always get an object.
        /// </summary>
        public static GameObject Attach(Transform parent, string holderName, string sourcePrefab, Vector3 localPosition, Quaternion localRotation, float targetSize, string label, bool activeOnly = false)
        {
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(sourcePrefab);
            if (source == null)
            {
                Logger.LogWarning($"[{label}] No '{sourcePrefab}' to borrow a model from; nothing was attached.");
                GameObject emptyHolder = new GameObject(holderName);
                emptyHolder.transform.SetParent(parent, false);
                emptyHolder.transform.localPosition = localPosition;
                return emptyHolder;
            }
            return Attach(parent, holderName, source, localPosition, localRotation, targetSize, label, activeOnly);
        }

        public static GameObject Attach(Transform parent, string holderName, GameObject source, Vector3 localPosition, Quaternion localRotation, float targetSize, string label, bool activeOnly = false)
        {
            GameObject holder = new GameObject(holderName);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = localPosition;
            // Instantiating under an inactive holder keeps the copy's scripts from waking before
            // they are stripped.
            holder.SetActive(false);

            if (source == null)
            {
                Logger.LogWarning($"[{label}] No source model handed to '{holderName}'; nothing was attached.");
                holder.SetActive(true);
                return holder;
            }

            // The source's name is kept for the log messages, since the copy is renamed just
            // below.
            string sourcePrefab = source.name;

            GameObject copy = Object.Instantiate(source, holder.transform);
            copy.name = "model";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = localRotation;
            copy.transform.localScale = Vector3.one;

            // A prefab stored inactive would otherwise stay hidden even after the holder is
            // switched on.
            if (!copy.activeSelf) copy.SetActive(true);

            //A borrowed weapon or piece arrives with the behaviour that made it one: hit
            //detection, throwing, use. On a claw that behaviour can fire from the model
            StripBehaviours(copy, label);
            // DestroyImmediate rather than Destroy, so these components are gone at once and not
            // at the end of the frame.
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                if (collider != null) Object.DestroyImmediate(collider);

            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
                if (body != null) Object.DestroyImmediate(body);

            // Catches any network view that StripBehaviours had to leave because another component
            // required it.
            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true))
                if (view != null) Object.DestroyImmediate(view);

            if (activeOnly)
            {
                //Inactive children are put away before the measuring, so the sum is of the thing built
                foreach (Transform child in copy.GetComponentsInChildren<Transform>(true))
                {
                    if (child == null || child == copy.transform) continue;
                    // Destroying a child takes its subtree with it; later array entries from that
                    // subtree then compare equal to null and are skipped above.
                    if (!child.gameObject.activeSelf) Object.DestroyImmediate(child.gameObject);
                }
            }

            FitAndGround(copy.transform, holder.transform, targetSize, sourcePrefab, label);

            holder.SetActive(true);
            return holder;
        }

        /// <summary>
        /// Removes every MonoBehaviour under root except those that another component on the same
        /// object requires, in at most 16 passes.
        /// </summary>
        public static void StripBehaviours(GameObject root, string label)
        {
            if (root == null) return;

            //Their references run between them, so a pass can leave one because the thing it asks
            //for is removed in the same pass. Repeat until nothing goes, and run back over
            //whatever stays so a log names the culprit and not its victim
            for (int pass = 0; pass < 16; pass++)
            {
                // Fetched afresh on each pass, because the previous pass destroyed some of them.
                MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
                if (behaviours.Length == 0) return;

                int removed = 0;
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (behaviour == null || IsRequired(behaviour)) continue;
                    Object.DestroyImmediate(behaviour);
                    removed++;
                }
                // A pass that removes nothing means every survivor is held by a requirement, so
                // repeating would change nothing.
                if (removed == 0) break;
            }

            // Whatever survives all passes is logged one by one.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null)
                    Logger.LogWarning($"[{label}] '{behaviour.GetType().Name}' on '{behaviour.name}' could not be stripped from a borrowed model.");
        }

        //A behaviour another component on the same object requires is left for a later pass
        public static bool IsRequired(Component target)
        {
            // Reads the RequireComponent attributes of every other component on the same object,
            // inherited ones included, and checks all three type slots. A slot naming the target's
            // type or one of its base types counts, so a slot holding MonoBehaviour protects any
            // behaviour.
            System.Type type = target.GetType();
            foreach (Component other in target.GetComponents<Component>())
            {
                if (other == null || other == target) continue;
                foreach (RequireComponent require in System.Attribute.GetCustomAttributes(other.GetType(), typeof(RequireComponent), true))
                    if (Requires(require.m_Type0, type) || Requires(require.m_Type1, type) || Requires(require.m_Type2, type))
                        return true;
            }
            return false;
        }

        private static bool Requires(System.Type required, System.Type type)
        {
            // An unused slot is null and never matches.
            return required != null && required.IsAssignableFrom(type);
        }

        /// <summary>
        /// Measured in the holder's own space, so after FitAndGround this is the fitted height; it
        /// is 0 for a null holder or one with no meshes.
        /// </summary>
        public static float HeightOf(GameObject holder)
        {
            if (holder == null) return 0f;
            return TryMeasure(holder.transform, holder.transform, out Bounds bounds) ? bounds.size.y : 0f;
        }

        private static void FitAndGround(Transform copy, Transform holder, float targetSize, string sourcePrefab, string label)
        {
            if (!TryMeasure(copy, holder, out Bounds bounds))
            {
                Logger.LogWarning($"[{label}] '{sourcePrefab}' has no readable mesh, so it could not be sized or grounded; it is attached at scale 1 and may sit wrong.");
                return;
            }

            // Example: bounds of 0.2 x 1.6 x 0.4 with a target of 0.8 give a scale of 0.5, so the
            // 1.6 side becomes 0.8.
            float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Below this size the division would blow up the scale, so the copy is left at scale
            // 1.
            if (longest <= 0.0001f)
            {
                Logger.LogWarning($"[{label}] '{sourcePrefab}' measured as a point ({bounds.size}); " + "left at scale 1.");
                return;
            }

            float scale = targetSize / longest;
            copy.localScale = Vector3.one * scale;

            // Measured again because scaling moves the bounds in holder space. The copy sits at
            // the holder's origin, so negating the centre's x and z centres it, and negating min y
            // lifts its lowest point to 0; a min y of -0.3 becomes a position y of 0.3.
            if (TryMeasure(copy, holder, out Bounds sized))
                copy.localPosition = new Vector3(-sized.center.x, -sized.min.y, -sized.center.z);

            Logger.LogInfo($"[{label}] Borrowed '{sourcePrefab}': measured {bounds.size}, " + $"scaled by {scale:0.###} to fit {targetSize} m, grounded on its own base.");
        }

        //The model's own meshes, in the holder's space. Renderers without a mesh,
        //particle systems among them, are skipped
        private static bool TryMeasure(Transform root, Transform space, out Bounds bounds)
        {
            // bounds stays unset until the first corner seeds it, so the origin is never pulled
            // into the box by mistake.
            bounds = default;
            bool any = false;

            Matrix4x4 worldToSpace = space.worldToLocalMatrix;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;

                Mesh mesh;
                if (renderer is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                if (mesh == null) continue;

                // Each mesh's local bounds are carried into world space and then into the
                // measuring space in one matrix.
                Encapsulate(ref bounds, ref any, worldToSpace * renderer.transform.localToWorldMatrix, mesh.bounds);
            }
            return any;
        }

        private static void Encapsulate(ref Bounds bounds, ref bool any, Matrix4x4 matrix, Bounds local)
        {
            // All eight corners are transformed because, once the box is rotated, any corner can
            // be the extreme. Bits 0, 1 and 2 of the corner index pick the minus or plus side of
            // x, y and z; corner 5, binary 101, is (+x, -y, +z).
            Vector3 center = local.center, e = local.extents;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = matrix.MultiplyPoint3x4(center + new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z));

                if (!any)
                {
                    // The first point seeds a zero-sized box, which later points then grow.
                    bounds = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else bounds.Encapsulate(point);
            }
        }
    }
}

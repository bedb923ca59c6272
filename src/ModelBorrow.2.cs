using UnityEngine;

namespace RacesOfValheim
{
    // Attaches a copy of a game prefab as a purely visual model: behaviours, colliders, rigidbodies
    // and network views are removed from the copy, and the copy is measured, scaled to a target size
    // and set so its lowest point rests on the holder's origin.
    //
    // Scaling is measured, never assumed: the source mesh is measured and scaled to what the caller
    // needs rather than to a constant.
    public static class ModelBorrow
    {
        private const float MinimumMeasurableSize = 0.0001f;

        // Looks the named prefab up and attaches a copy of it under `parent`. When the prefab is
        // missing, a warning is logged and an empty holder is handed back instead.
        public static GameObject Attach(Transform parent, string holderName, string sourcePrefab,
            Vector3 localPosition, Quaternion localRotation, float targetSize, string label)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(sourcePrefab);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning($"[{label}] No '{sourcePrefab}' to borrow a model from; nothing was attached.");

                // Still hand back a parented, positioned, empty holder, so a caller that parents
                // anything under it keeps working - the absence of a model is logged, not hidden.
                GameObject empty = new(holderName);
                empty.transform.SetParent(parent, false);
                empty.transform.localPosition = localPosition;
                return empty;
            }

            return Attach(parent, holderName, prefab, localPosition, localRotation, targetSize, label);
        }

        // Attaches a copy of `source` under a new holder below `parent`, carrying only its looks, and
        // gives the holder back so the caller can still hang its own children off it.
        //
        // The holder is GROUNDED, not centred: the copy's bounds are measured in the holder's own
        // space and the copy is offset so its lowest point sits on the holder's origin, centred on X
        // and Z.
        public static GameObject Attach(Transform parent, string holderName, GameObject source,
            Vector3 localPosition, Quaternion localRotation, float targetSize, string label)
        {
            GameObject holder = new GameObject(holderName);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = localPosition;

            // Kept inactive while the copy is stripped and fitted.
            holder.SetActive(false);

            if (source == null)
            {
                // Activated again so a caller still has a holder to parent to. The miss is logged,
                // and the model stays absent.
                Jotunn.Logger.LogWarning($"[{label}] No source model handed to '{holderName}'; nothing was attached.");
                holder.SetActive(true);
                return holder;
            }

            string sourcePrefab = source.name;

            GameObject copy = Object.Instantiate(source, holder.transform);
            copy.name = "model";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = localRotation;
            copy.transform.localScale = Vector3.one;
            if (!copy.activeSelf)
            {
                copy.SetActive(true);
            }

            StripBehaviours(copy, label);
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null) Object.DestroyImmediate(collider);
            }

            // Physics and network components go too: a rigidbody would take part in the world, and a
            // ZNetView would try to register an object this mod does not own.
            foreach (Rigidbody rigidbody in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rigidbody != null) Object.DestroyImmediate(rigidbody);
            }

            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true))
            {
                if (view != null) Object.DestroyImmediate(view);
            }

            FitAndGround(copy.transform, holder.transform, targetSize, sourcePrefab, label);
            holder.SetActive(true);
            return holder;
        }

        // Takes the game's behaviours off the copy, immediately, so none of them runs.
        //
        // A behaviour that another component REQUIRES with [RequireComponent] cannot be removed while
        // that component is there, so it is skipped, and the passes repeat: once the requirer is gone,
        // what it required can go too. Whatever is still left at the end is logged.
        public static void StripBehaviours(GameObject root, string label)
        {
            if (root == null) return;

            for (int pass = 0; pass < 16; pass++)
            {
                MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
                if (behaviours.Length == 0) break;

                int destroyed = 0;
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (behaviour == null || IsRequired(behaviour)) continue;
                    Object.DestroyImmediate(behaviour);
                    destroyed++;
                }

                if (destroyed == 0) break;
            }

            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                    Jotunn.Logger.LogWarning($"[{label}] '{behaviour.GetType().Name}' on '{behaviour.name}' could not be stripped from a borrowed model.");
            }
        }

        // True when another component on the same object declares, with [RequireComponent], that it
        // needs this component's type.
        public static bool IsRequired(Component target)
        {
            System.Type targetType = target.GetType();
            foreach (Component sibling in target.GetComponents<Component>())
            {
                if (sibling == null || sibling == target) continue;

                foreach (RequireComponent requirement in sibling.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (Requires(requirement.m_Type0, targetType)
                        || Requires(requirement.m_Type1, targetType)
                        || Requires(requirement.m_Type2, targetType))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool Requires(System.Type required, System.Type type)
        {
            return required != null && required.IsAssignableFrom(type);
        }

        // The height of the meshes under a holder, measured in the holder's own space; zero when
        // there is no holder or nothing under it to measure.
        public static float HeightOf(GameObject holder)
        {
            if (holder == null) return 0f;
            return TryMeasure(holder.transform, holder.transform, out Bounds bounds) ? bounds.size.y : 0f;
        }

        // Measures the copy and fits it so that `targetSize` is the longest edge of its bounds, then
        // grounds it - the lowest point of the mesh lands on the holder, centred on its XZ. A source
        // measured as a point, or not at all, is left as it came rather than divided by zero.
        private static void FitAndGround(Transform copy, Transform holder, float targetSize, string sourcePrefab, string label)
        {
            if (!TryMeasure(copy, holder, out Bounds natural))
            {
                Jotunn.Logger.LogWarning($"[{label}] '{sourcePrefab}' has no readable mesh, so it could not be sized or grounded; it is attached at scale 1 and may sit wrong.");
                return;
            }

            float longest = Mathf.Max(natural.size.x, Mathf.Max(natural.size.y, natural.size.z));
            if (longest <= MinimumMeasurableSize)
            {
                Jotunn.Logger.LogWarning($"[{label}] '{sourcePrefab}' measured as a point ({natural.size}); left at scale 1.");
                return;
            }

            float factor = targetSize / longest;
            copy.localScale = Vector3.one * factor;

            if (TryMeasure(copy, holder, out Bounds scaled))
            {
                copy.localPosition = new Vector3(-scaled.center.x, -scaled.min.y, -scaled.center.z);
            }

            Jotunn.Logger.LogInfo($"[{label}] Borrowed '{sourcePrefab}': measured {natural.size}, " +
                $"scaled by {factor:0.###} to fit {targetSize} m, grounded on its own base.");
        }

        // Bounds of `root`'s renderers as seen from `space` - the space every borrowed holder is measured
        // in. A renderer with no mesh contributes nothing. Returns false when there is nothing to measure.
        private static bool TryMeasure(Transform root, Transform space, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            Matrix4x4 worldToSpace = space.worldToLocalMatrix;

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;

                Mesh mesh;
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    mesh = skinned.sharedMesh;
                }
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                if (mesh == null) continue;

                Encapsulate(ref bounds, ref any, worldToSpace * renderer.transform.localToWorldMatrix, mesh.bounds);
            }

            return any;
        }

        // Unions the eight corners of a mesh's box, after mapping them through `matrix`, into the running
        // bounds - a mesh's box in its own space is not an upright box once it is turned or scaled.
        private static void Encapsulate(ref Bounds bounds, ref bool any, Matrix4x4 matrix, Bounds local)
        {
            Vector3 centre = local.center;
            Vector3 half = local.extents;
            for (int corner = 0; corner < 8; corner++)
            {
                float sx = (corner & 1) == 0 ? -half.x : half.x;
                float sy = (corner & 2) == 0 ? -half.y : half.y;
                float sz = (corner & 4) == 0 ? -half.z : half.z;

                Vector3 point = matrix.MultiplyPoint3x4(centre + new Vector3(sx, sy, sz));
                if (!any)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(point);
                }
            }
        }
    }
}

using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // The dressing a bone ship is fitted out with: bones across the deck, thick against the rails,
    // a skull over a plank near the bow, loose fragments on the open deck and an offering chest
    // beside the cargo hatch.
    //
    // Built at spawn time, never saved, deterministically per ship: the ZDO uid seeds the layout, so
    // every peer who enters the area builds the same fittings in the same place, and the same ship
    // looks the same every time it loads. Everything spawned here is a child of the ship and is
    // destroyed with it.
    public class BoneShipFittings : MonoBehaviour
    {
        private const string SkullPrefab = "TrophySkeleton";
        private const string FragmentsPrefab = "BoneFragments";

        // Ray start height above the deck, and its length.
        internal const float RayStartHeight = 14f;
        private const float RayLength = 32f;

        // The offering chest: a borrowed wood chest, scaled down, with a skull on its lid.
        private const string ChestPrefab = "piece_chest_wood";
        private const float ChestSize = 0.85f;
        private const float ChestHeight = 0.62f;

        private static readonly string[] LargeBonePrefabs = new string[] { "Pickable_ForestCryptRemains01" };
        private static readonly Dictionary<string, GameObject> s_templates = new Dictionary<string, GameObject>();

        private static GameObject s_holder;
        private static bool s_reported;

        private Vector3 m_hullCenter;

        public Switch Altar { get; private set; }
        public List<ArcherPost> ArcherPosts { get; private set; }

        // Where an archer stands, worked out from the hull rather than assumed.
        public struct ArcherPost
        {
            public Vector3 Local;
            public bool Bust;
        }

        private void Start()
        {
            StartCoroutine(Build());
        }

        private System.Collections.IEnumerator Build()
        {
            ZNetView nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                yield break;
            }

            // Colliders are live one physics step after instantiation: rays into half-built
            // children find nothing.
            yield return new WaitForFixedUpdate();
            yield return null;

            Bounds hull;
            if (!TryHullExtent(out hull))
            {
                Jotunn.Logger.LogWarning("[BoneShip] '" + name + "' has no OnboardTrigger to measure; no bones were fitted.");
                yield break;
            }

            ReportModels();

            System.Random rng = new System.Random(nview.GetZDO().m_uid.GetHashCode());
            float hx = hull.extents.x;
            float hz = hull.extents.z;
            m_hullCenter = hull.center;
            float cx = hull.center.x;
            float cz = hull.center.z;
            int rays = 0;
            int placed = 0;

            // Thickest against the rails. The count is what a spacing of about 1.3 m makes of the
            // hull's own length, never less than a few a side.
            int slots = Mathf.Max(4, Mathf.RoundToInt(1.84f * hz / 1.3f));
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < slots; i++)
                {
                    float along = slots == 1 ? 0.5f : (float)i / (slots - 1);
                    float z = cz + Mathf.Lerp(-0.92f * hz, 0.92f * hz, along) + Range(rng, -0.25f, 0.25f);

                    Vector3 rail;
                    if (!FindRail(side, z, hx, cx, out rail, ref rays))
                    {
                        continue;
                    }

                    if (rays >= 40)
                    {
                        rays = 0;
                        yield return null;
                    }

                    if (PlaceOnRail(rail, side, rng)) placed++;
                }
            }

            // Skulls over a plank near the bow.
            Vector3 plank;
            if (FindSurface(new Vector3(cx, RayStartHeight, cz + 0.9f * hz), out plank))
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 at = plank + new Vector3(Range(rng, -0.35f, 0.35f), 0.02f, Range(rng, -0.35f, 0.15f));
                    if (Place(SkullPrefab, at, Range(rng, 0.3f, 0.42f), rng, 25f))
                    {
                        placed++;
                    }
                }
            }

            // A handful of loose fragments across the open deck, kept clear of the cargo hatch.
            int scatter = Mathf.Max(5, slots / 2);
            for (int i = 0; i < scatter; i++)
            {
                float x = cx + Range(rng, -0.55f, 0.55f) * hx;
                float z = cz + Range(rng, -0.8f, 0.8f) * hz;

                Vector3 surface;
                if (NearHatch(x, z) || !FindSurface(new Vector3(x, RayStartHeight, z), out surface))
                {
                    continue;
                }

                if (Place(FragmentsPrefab, surface + Vector3.up * 0.02f, Range(rng, 0.22f, 0.34f), rng, 180f))
                {
                    placed++;
                }

                if (++rays >= 40)
                {
                    rays = 0;
                    yield return null;
                }
            }

            BuildAltar(hz, rng);
            FindArcherPosts(hz);
            Jotunn.Logger.LogInfo("[BoneShip] '" + name + "': " + placed + " bones fitted, altar "
                + (Altar != null ? "built" : "not built") + ", " + ArcherPosts.Count + " archer post(s).");
        }

        // One archer to the bow and, unless the ship is a karve, one to the stern.
        private void FindArcherPosts(float hz)
        {
            ArcherPosts = new List<ArcherPost>();
            AddPost(m_hullCenter.z + 0.93f * hz, -1f);
            if (!BoneShip.IsKarveShip(this))
            {
                AddPost(m_hullCenter.z - 0.88f * hz, 1f);
            }
        }

        // Down starting just short of the tip, stepping back toward the middle until there is
        // planking to stand on.
        private void AddPost(float z, float towardMiddle)
        {
            for (float step = 0f; step <= 2.4f; step += 0.3f)
            {
                Vector3 hit;
                if (FindSurface(new Vector3(m_hullCenter.x, RayStartHeight, z + towardMiddle * step), out hit, -1f))
                {
                    ArcherPosts.Add(new ArcherPost { Local = hit + Vector3.down * 0.1f, Bust = true });
                    Jotunn.Logger.LogInfo("[BoneShip] '" + name + "': archer post at local "
                        + "(" + hit.x.ToString("F2") + ", " + hit.y.ToString("F2") + ", " + hit.z.ToString("F2") + ") "
                        + (step > 0f ? "(walked back " + step.ToString("F1") + " m from the tip)." : "(at the tip)."));
                    return;
                }
            }

            Jotunn.Logger.LogWarning("[BoneShip] '" + name + "': no hull found for an archer at z "
                + z.ToString("F1") + "; that post is empty.");
        }

        // ------------------------------------------------------------------

        // A borrowed wood chest set beside the cargo hatch, with its lid shut and a skull on top,
        // turned into a switch the roster can bind to.
        private void BuildAltar(float hz, System.Random rng)
        {
            Vector3 spot;
            string where;
            if (!FindChestSpot(hz, out spot, out where))
            {
                Jotunn.Logger.LogWarning("[BoneShip] '" + name + "': no flat deck found for the offering chest; it was not built.");
                return;
            }

            GameObject anchor = new GameObject("BoneChest");
            anchor.transform.SetParent(transform, false);
            anchor.transform.localPosition = spot;
            anchor.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            anchor.layer = LayerMask.NameToLayer("piece_nonsolid");

            GameObject template = TemplateOf(ChestPrefab);
            if (template != null)
            {
                GameObject chest = Instantiate(template, anchor.transform, false);
                chest.name = ChestPrefab;
                chest.transform.localPosition = Vector3.zero;
                chest.transform.localScale = Vector3.one * ChestSize;

                // Shown shut: the open lid is hidden.
                foreach (Transform c in chest.GetComponentsInChildren<Transform>(true))
                {
                    if (c != chest.transform && c.name.ToLowerInvariant() == "open")
                    {
                        c.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                Jotunn.Logger.LogWarning("[BoneShip] No '" + ChestPrefab + "' to borrow; the offering chest is a box of fragments instead.");
                Place(FragmentsPrefab, anchor.transform, new Vector3(0f, 0f, 0f), 0.45f, rng, 10f);
            }

            Place(SkullPrefab, anchor.transform, new Vector3(0f, ChestHeight, 0f), 0.26f, rng, 8f);

            BoxCollider box = anchor.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.31f, 0f);
            box.size = new Vector3(0.8075f, ChestHeight, 0.5525f);

            Switch altar = anchor.AddComponent<Switch>();
            altar.m_name = "$rov_piece_boneship_altar_name";
            Altar = altar;

            // Tell the roster about the altar.
            BoneShipRoster roster = GetComponent<BoneShipRoster>();
            if (roster != null)
            {
                roster.Bind(altar);
            }

            Jotunn.Logger.LogInfo("[BoneShip] '" + name + "': offering chest " + where + " the cargo hatch, at local "
                + "(" + spot.x.ToString("F2") + ", " + spot.y.ToString("F2") + ", " + spot.z.ToString("F2") + ").");
        }

        // Beside the cargo hatch on each of its four sides in turn, away from any mast, where the
        // deck is flat at the hatch floor's level. Without a hatch, a fixed spot behind the middle.
        private bool FindChestSpot(float hz, out Vector3 spot, out string where)
        {
            spot = Vector3.zero;
            where = "";

            Transform hatch = transform.Find("piece_chest");
            BoxCollider hatchBox = hatch != null ? hatch.GetComponent<BoxCollider>() : null;
            if (hatch == null)
            {
                where = "(no hatch found, fixed spot behind the middle) of";
                return FindSurface(new Vector3(m_hullCenter.x, RayStartHeight, m_hullCenter.z - 0.42f * hz), out spot);
            }

            Vector3 hatchPos = hatch.localPosition;
            float offset = (hatchBox != null ? Mathf.Abs(hatchBox.size.x * hatch.localScale.x) * 0.5f : 0.6f) + 0.425f + 0.1f;

            Vector3 hatchFloor;
            if (!FindSurface(new Vector3(hatchPos.x, RayStartHeight, hatchPos.z), out hatchFloor))
            {
                return false;
            }

            float level = hatchFloor.y;
            Vector2[] offsets = new Vector2[]
            {
                new Vector2(offset, 0f), new Vector2(-offset, 0f), new Vector2(0f, -offset), new Vector2(0f, offset)
            };
            string[] names = new string[] { "right of", "left of", "behind", "in front of" };
            List<Vector2> masts = MastPositions();
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector2 candidate = new Vector2(hatchPos.x + offsets[i].x, hatchPos.z + offsets[i].y);
                if (!NearAny(masts, candidate, 0.7f) && FlatDeckAround(candidate, level, 0.425f, out spot))
                {
                    where = names[i];
                    return true;
                }
            }

            return false;
        }

        // The centre and four points around it must all be up-facing deck within 0.22 m of the
        // wanted level.
        private bool FlatDeckAround(Vector2 center, float level, float reach, out Vector3 centre)
        {
            Vector2[] probes = new Vector2[]
            {
                Vector2.zero, new Vector2(reach, 0f), new Vector2(-reach, 0f), new Vector2(0f, reach), new Vector2(0f, -reach)
            };
            centre = Vector3.zero;
            for (int i = 0; i < probes.Length; i++)
            {
                Vector3 hit;
                if (!FindSurface(new Vector3(center.x + probes[i].x, RayStartHeight, center.y + probes[i].y), out hit, 0.85f))
                {
                    return false;
                }

                if (Mathf.Abs(hit.y - level) > 0.22f)
                {
                    return false;
                }

                if (i == 0)
                {
                    centre = hit;
                }
            }

            return true;
        }

        // Within 2.2 m of the cargo hatch.
        private bool NearHatch(float x, float z)
        {
            Transform hatch = transform.Find("piece_chest");
            if (hatch == null)
            {
                return false;
            }

            Vector2 offset = new Vector2(x - hatch.localPosition.x, z - hatch.localPosition.z);
            return offset.sqrMagnitude < 4.84f;
        }

        private List<Vector2> MastPositions()
        {
            List<Vector2> masts = new List<Vector2>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t == transform || t.name.ToLowerInvariant() != "mast")
                {
                    continue;
                }

                Vector3 local = transform.InverseTransformPoint(t.position);
                masts.Add(new Vector2(local.x, local.z));
            }

            return masts;
        }

        private static bool NearAny(List<Vector2> points, Vector2 p, float distance)
        {
            foreach (Vector2 point in points)
            {
                if ((point - p).sqrMagnitude < distance * distance)
                {
                    return true;
                }
            }

            return false;
        }

        // A skull, fragments, a large bone model or nothing at all, by chance.
        private bool PlaceOnRail(Vector3 point, int side, System.Random rng)
        {
            double roll = rng.NextDouble();
            Vector3 at = point + Vector3.up * 0.02f;
            if (roll < 0.38)
            {
                return Place(SkullPrefab, at, Range(rng, 0.3f, 0.38f), rng, 14f);
            }

            if (roll < 0.7)
            {
                return Place(FragmentsPrefab, at, Range(rng, 0.28f, 0.4f), rng, 180f);
            }

            if (roll < 0.88)
            {
                string large = LargestAvailable();
                return Place(large ?? SkullPrefab, at + new Vector3(side * 0.05f, 0f, 0f),
                    large != null ? Range(rng, 0.7f, 1f) : 0.42f, rng, 20f);
            }

            return false;
        }

        // One spawn. If the template is not there, nothing is placed.
        private bool Place(string prefabName, Vector3 localPosition, float size, System.Random rng, float tilt)
        {
            return Place(prefabName, transform, localPosition, size, rng, tilt);
        }

        private static bool Place(string prefabName, Transform parent, Vector3 localPosition, float size, System.Random rng, float tilt)
        {
            GameObject template = TemplateOf(prefabName);
            if (template == null) return false;

            GameObject instance = Object.Instantiate(template, parent, false);
            instance.name = prefabName;
            instance.transform.localPosition = localPosition;
            instance.transform.localRotation = Quaternion.Euler(Range(rng, -tilt, tilt), (float)rng.NextDouble() * 360f, Range(rng, -tilt, tilt));
            instance.transform.localScale = Vector3.one * size;
            return true;
        }

        // One template per prefab for the whole session, kept under an inactive holder. Templates
        // are stripped of their effects.
        private static GameObject TemplateOf(string prefabName)
        {
            if (s_templates.TryGetValue(prefabName, out GameObject cached))
            {
                return cached;
            }

            if (s_holder == null)
            {
                s_holder = new GameObject("RoV_BoneShipModels");
                s_holder.SetActive(false);
                Object.DontDestroyOnLoad(s_holder);
            }

            GameObject stock = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            GameObject template = null;
            if (stock != null)
            {
                template = ModelBorrow.Attach(s_holder.transform, prefabName, stock, Vector3.zero, Quaternion.identity, 1f, "BoneShip");
                StripEffects(template);
            }

            s_templates[prefabName] = template;
            return template;
        }

        // Light sources, particle systems, audio sources, trails and lines are removed from a
        // template.
        internal static void StripEffects(GameObject template)
        {
            if (template == null)
            {
                return;
            }

            // A particle system on the root or on a mesh-bearing object loses only its component;
            // one on its own object is removed with that object.
            foreach (ParticleSystem ps in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                if (ps.gameObject == template || ps.GetComponent<MeshRenderer>() != null
                    || ps.GetComponent<SkinnedMeshRenderer>() != null)
                {
                    ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null) Object.DestroyImmediate(renderer);
                    Object.DestroyImmediate(ps);
                }
                else
                {
                    Object.DestroyImmediate(ps.gameObject);
                }
            }
            foreach (Light light in template.GetComponentsInChildren<Light>(true))
            {
                if (light != null) Object.DestroyImmediate(light);
            }
            foreach (AudioSource source in template.GetComponentsInChildren<AudioSource>(true))
            {
                if (source != null) Object.DestroyImmediate(source);
            }
            foreach (TrailRenderer trail in template.GetComponentsInChildren<TrailRenderer>(true))
            {
                if (trail != null) Object.DestroyImmediate(trail);
            }
            foreach (LineRenderer line in template.GetComponentsInChildren<LineRenderer>(true))
            {
                if (line != null) Object.DestroyImmediate(line);
            }
        }

        // The first large bone model this session actually has, or null.
        private static string LargestAvailable()
        {
            foreach (string candidate in LargeBonePrefabs)
            {
                if (TemplateOf(candidate) != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static void ReportModels()
        {
            if (s_reported)
            {
                return;
            }
            s_reported = true;

            List<string> have = new List<string>();
            List<string> missing = new List<string>();
            foreach (string candidate in LargeBonePrefabs)
            {
                (TemplateOf(candidate) != null ? have : missing).Add(candidate);
            }
            Jotunn.Logger.LogInfo("[BoneShip] large bone models: found [" + string.Join(", ", have.ToArray())
                + "], missing [" + string.Join(", ", missing.ToArray()) + "].");
        }

        // ------------------------------------------------------------------

        // The hull's extent, from its own OnboardTrigger box, in ship space.
        internal bool TryHullExtent(out Bounds bounds)
        {
            bounds = default;

            Transform trigger = transform.Find("OnboardTrigger");
            BoxCollider box = trigger != null ? trigger.GetComponent<BoxCollider>() : null;
            if (box == null)
            {
                return false;
            }

            Vector3 localCenter = transform.InverseTransformPoint(trigger.TransformPoint(box.center));
            Vector3 size = Vector3.Scale(box.size, trigger.lossyScale);
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            bounds = new Bounds(localCenter, size);
            return true;
        }

        // Down from outside the rail at this z, stepping inward until the deck is found.
        internal bool FindRail(int side, float z, float hx, out Vector3 point, ref int rays)
        {
            return FindRail(side, z, hx, 0f, out point, ref rays);
        }

        // The same, about a hull whose middle lies at cx across the ship.
        private bool FindRail(int side, float z, float hx, float cx, out Vector3 point, ref int rays)
        {
            for (float x = 1.15f * hx; x > 0.3f * hx; x -= 0.12f)
            {
                rays++;
                if (FindSurface(new Vector3(cx + side * x, RayStartHeight, z), out point))
                {
                    return true;
                }
            }

            point = Vector3.zero;
            return false;
        }

        // Straight down from above the point, onto our own hierarchy only: the nearest solid,
        // up-facing hit that is not rigging.
        internal bool FindSurface(Vector3 localOrigin, out Vector3 localPoint, float minUp = 0.2f)
        {
            Vector3 worldOrigin = transform.TransformPoint(localOrigin);
            RaycastHit hit;
            hit = default;
            bool found = false;
            float best = float.MaxValue;
            foreach (RaycastHit candidate in Physics.RaycastAll(worldOrigin, -transform.up, RayLength))
            {
                Collider col = candidate.collider;
                if (col == null || col.isTrigger || !col.transform.IsChildOf(transform))
                {
                    continue;
                }
                if (Vector3.Dot(candidate.normal, transform.up) < minUp
                    || IsRigging(col.transform)
                    || candidate.distance >= best)
                {
                    continue;
                }
                hit = candidate;
                best = candidate.distance;
                found = true;
            }

            localPoint = found ? transform.InverseTransformPoint(hit.point) : Vector3.zero;
            return found;
        }

        private bool IsRigging(Transform t)
        {
            for (; t != null && t != transform; t = t.parent)
            {
                string lower = t.name.ToLowerInvariant();
                if (lower.Contains("mast") || lower.Contains("sail") || lower.Contains("cloth") || lower.Contains("rope"))
                {
                    return true;
                }
            }

            return false;
        }

        private static float Range(System.Random rng, float min, float max)
        {
            return min + (float)rng.NextDouble() * (max - min);
        }
    }
}

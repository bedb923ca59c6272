/*
 * Replaces the cartography table's model on the nexus prefab with a floating stone pyramid, then
 * drives its motion and glow while the game runs. Build runs once on the prefab. It retextures a
 * copy of the table's material, strips the table's children and wear states, and adds a still
 * collider, a float node holding the pyramid mesh, blue ember motes and a NexusLook wired to them.
 * On each placed nexus, NexusLook then bobs and turns the float node every frame. It also sets the
 * emission on that nexus's own material copy, brightening it while the behaviour on the same
 * object reports crystals.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // The Ljoskjarne's own look: the cartography table's model is taken off
    // and a floating pyramid in a copy of the table's material put in its place.
    public static class AlfarNexusLook
    {
        const float Height = 2f;

        /// <summary>
        /// Half the square base's width, so the base is 2 metres across; it is also the radius of
        /// the mote circle.
        /// </summary>
        const float HalfBase = 1f;
        /// <summary>
        /// Height of the base above the prefab's root, so with the apex at 2.8 the pyramid spans
        /// 0.8 to 2.8.
        /// </summary>
        const float Lift = 0.8f;

        const string SourceMaterialPrefab = "piece_cartographytable";

        // Motes are the carried torch's embers.
        const string EmbersSource = "fx_Torch_Carried";

        /// <summary>
        /// The base emission colour: the glow scales it between 0.5 and 2.2 times, and the motes
        /// take it doubled.
        /// </summary>
        static readonly Color Seam = new Color(0.35f, 0.75f, 1f);

        /// <summary>
        /// Build sets these fields on the prefab. They point at the prefab's own children and
        /// components, so Unity remaps them to each placed copy's own when it instantiates the
        /// prefab.
        /// </summary>
        public class NexusLook : MonoBehaviour
        {
            public Transform Float;
            public Renderer SeamRenderer;
            public ParticleSystem Motes;

            const float BobHeight = 0.08f;
            const float BobSeconds = 4.5f;
            const float TurnSeconds = 40f;
            const float BreathSeconds = 3.5f;

            AlfarNexusBehaviour m_nexus;
            Material m_seam;
            float m_phase;
            /// <summary>
            /// Blend from 0, dim, to 1, bright, eased toward its target each frame.
            /// </summary>
            float m_ready;

            void Awake()
            {
                m_nexus = GetComponent<AlfarNexusBehaviour>();
                // The model's material is shared with the prefab, so this nexus's
                // own must be made before it can be brightened.
                if (SeamRenderer != null)
                {
                    m_seam = SeamRenderer.material;
                }
                // A per-position time offset in seconds, so neighbouring nexuses bob and breathe
                // out of step. At x 100 and z 50 it is |37 + 35.5| = 72.5, mod 10 = 2.5 seconds.
                m_phase = Mathf.Abs(transform.position.x * 0.37f + transform.position.z * 0.71f) % 10f;
            }

            void Update()
            {
                float t = Time.time + m_phase;
                if (Float != null)
                {
                    // A 4.5-second bob of 0.08 metres each way; x and z are written as 0, so the
                    // node stays centred over the root.
                    Float.localPosition = new Vector3(0f, Mathf.Sin(t * 2f * Mathf.PI / BobSeconds) * BobHeight, 0f);
                    // One full turn every 40 seconds, 9 degrees a second; the angle grows without
                    // bound, which Euler handles.
                    Float.localRotation = Quaternion.Euler(0f, t * 360f / TurnSeconds, 0f);
                }

                if (m_seam == null)
                {
                    // Without a material copy the motion above still runs, but the glow is left
                    // alone.
                    return;
                }
                // The seam glows brighter while the nexus holds any crystals.
                var crystals = m_nexus != null && m_nexus.Crystals > 0;
                // Moves 0.5 a second, so a full brighten or dim takes 2 seconds instead of
                // snapping; a missing behaviour counts as holding none.
                m_ready = Mathf.MoveTowards(m_ready, crystals ? 1f : 0f, Time.deltaTime * 0.5f);
                var breath = 0.75f + 0.25f * Mathf.Sin(t * 2f * Mathf.PI / BreathSeconds);
                // The breath runs from 0.5 to 1. At ready 0 the glow is 0.5 to 1 times Seam, and
                // at ready 1 it is 1.1 to 2.2 times.
                var glow = Seam * breath * Mathf.Lerp(1f, 2.2f, m_ready);
                m_seam.SetColor("_EmissionColor", glow);
            }

            void OnDestroy()
            {
                // The material made in Awake is not freed with the object.
                if (m_seam != null)
                {
                    Destroy(m_seam);
                }
            }
        }

        // False when the table's look could not be taken, leaving her standing
        // with it.
        public static bool Build(GameObject prefab)
        {
            var face = PieceLook.LoadTexture("AlfarNexus_face.png", false);
            var glow = PieceLook.LoadTexture("AlfarNexus_glow.png", false);
            var normal = PieceLook.LoadTexture("AlfarNexus_n.png", true);
            var source = prefab.transform.Find("new/high")?.GetComponent<Renderer>();
            // Every check comes before any change, so on false the prefab is untouched. A missing
            // normal map is not fatal here.
            if (face == null || glow == null || source == null || source.sharedMaterial == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] Could not build the Ljoskjarne's pyramid; it keeps the cartography table's look.");
                return false;
            }

            // A copy of the material she already has, keeping its shader.
            var material = new Material(source.sharedMaterial)
            {
                name = "AlfarNexus_stone"
            };
            // White, so the main colour does not tint the face texture.
            material.color = Color.white;
            material.SetTexture("_MainTex", face);
            // May set a null normal map, in which case the keyword is switched off below to match.
            material.SetTexture("_BumpMap", normal);
            if (normal != null)
            {
                material.EnableKeyword("_NORMALMAP");
            }
            else
            {
                material.DisableKeyword("_NORMALMAP");
            }
            // An inherited metal map would leave the pyramid's faces shining
            // wherever they agree with its old mesh's; its faces are new ground.
            if (material.HasProperty("_MetallicGlossMap"))
            {
                material.SetTexture("_MetallicGlossMap", null);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0.6f);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.3f);
            }
            // The keyword is always set, but the float only where the shader declares it, like the
            // other guarded properties.
            material.EnableKeyword("_MOVEABLEOBJECT_ON");
            if (material.HasProperty("_MoveableObject"))
            {
                material.SetFloat("_MoveableObject", 1f);
            }
            material.SetTexture("_EmissionMap", glow);
            material.EnableKeyword("_EMISSION");
            // The starting emission; each placed nexus's NexusLook then overrides it every frame
            // on its own copy.
            material.SetColor("_EmissionColor", Seam);

            // The table's model goes, and with it the new, worn and broken
            // states the nexus no longer switches between.
            for (var i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Cleared so that WearNTear keeps no references to the objects just destroyed.
                wear.m_new = null;
                wear.m_worn = null;
                wear.m_broken = null;
                wear.m_fragmentRoots = new GameObject[0];
            }

            // The table's own corners were for it alone.
            var collider = new GameObject("collider")
            {
                layer = prefab.layer
            };
            collider.transform.SetParent(prefab.transform, false);
            var box = collider.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.4f, 0f);
            box.size = new Vector3(1.4f, 2.8f, 1.4f);

            // Only the pyramid goes under this node, so only the pyramid bobs and turns.
            var floatNode = new GameObject("float").transform;
            floatNode.SetParent(prefab.transform, false);
            floatNode.gameObject.layer = prefab.layer;
            var facets = Part(floatNode, "pyramid", PyramidMesh(), material).GetComponent<MeshRenderer>();

            var look = prefab.AddComponent<NexusLook>();
            look.Float = floatNode;
            look.SeamRenderer = facets;
            look.Motes = AddMotes(prefab.transform);
            return true;
        }

        /// <summary>
        /// Makes a child on its parent's layer that draws the given mesh with the given material,
        /// assigned as shared rather than copied.
        /// </summary>
        static GameObject Part(Transform parent, string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name)
            {
                layer = parent.gameObject.layer
            };
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part;
        }

        /// <summary>
        /// Two metres above the base, which sits at Lift.
        /// </summary>
        static Vector3 Apex { get { return new Vector3(0f, 2.8f, 0f); } }

        static Vector3[] BaseCorners
        {
            get
            {
                return new[]
                {
                    new Vector3(-HalfBase, Lift, -HalfBase),
                    new Vector3(HalfBase, Lift, -HalfBase),
                    new Vector3(HalfBase, Lift, HalfBase),
                    new Vector3(-HalfBase, Lift, HalfBase)
                };
            }
        }

        /// <summary>
        /// Gives each side its own three vertices rather than sharing corners, so
        /// RecalculateNormals gives every face one flat normal: 4 sides of 3 plus 4 base corners
        /// make 16. Each side lists its corners next corner first, which winds it clockwise seen
        /// from outside, so it faces outward. The base's order makes it face down. There are 18
        /// indices in all: four side triangles and two for the base.
        /// </summary>
        static Mesh PyramidMesh()
        {
            var c = BaseCorners;
            var vertices = new Vector3[16];
            var uv = new Vector2[16];
            var triangles = new int[18];
            for (var i = 0; i < 4; i++)
            {
                vertices[i * 3] = c[(i + 1) % 4];
                vertices[i * 3 + 1] = c[i];
                vertices[i * 3 + 2] = Apex;
                // Bottom edge to the bottom of the texture and apex to its top middle, so all four
                // sides show the same triangle of the face texture.
                uv[i * 3] = new Vector2(1f, 0f);
                uv[i * 3 + 1] = new Vector2(0f, 0f);
                uv[i * 3 + 2] = new Vector2(0.5f, 1f);
                triangles[i * 3] = i * 3;
                triangles[i * 3 + 1] = i * 3 + 1;
                triangles[i * 3 + 2] = i * 3 + 2;
            }
            // Its underside.
            for (var i = 0; i < 4; i++)
            {
                vertices[12 + i] = c[i];
                // All four underside corners sample one texel, so the base shows a single flat
                // colour.
                uv[12 + i] = new Vector2(0.1f, 0.02f);
            }
            // Two triangles, 12-13-14 and 12-14-15, fan across the square base.
            Array.Copy(new[] { 12, 13, 14, 12, 14, 15 }, 0, triangles, 12, 6);

            var mesh = new Mesh
            {
                name = "AlfarNexus_pyramid",
                vertices = vertices,
                uv = uv,
                triangles = triangles
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns null when the torch prefab or its Embers child cannot be found; Build still
        /// reports success then, and the nexus simply has no motes.
        /// </summary>
        static ParticleSystem AddMotes(Transform root)
        {
            var source = PrefabManager.Cache.GetPrefab<GameObject>(EmbersSource);
            var embers = source != null ? source.transform.Find("Embers") : null;
            if (embers == null)
            {
                return null;
            }
            // Parented to the root, not to the float node, so the motes rise from a fixed spot
            // while the pyramid moves.
            var clone = UnityEngine.Object.Instantiate(embers.gameObject, root, false);
            clone.name = "motes";
            // The embers were carried in the hand; they go up from here.
            clone.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            clone.transform.localRotation = Quaternion.identity;
            // The torch's orange is turned to the seam's blue.
            PieceLook.Rehue(clone.transform, Seam * 2f);
            var system = clone.GetComponent<ParticleSystem>();
            if (system != null)
            {
                // Spread over a flat circle the pyramid's width, at half speed.
                var shape = system.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = HalfBase;
                // Rotating the circle by -90 degrees about x lays it flat under the pyramid.
                shape.rotation = new Vector3(-90f, 0f, 0f);
                var main = system.main;
                main.simulationSpeed = 0.5f;
            }
            return system;
        }
    }
}

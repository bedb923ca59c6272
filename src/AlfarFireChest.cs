/*
 * Rebuilds a chest prefab's visuals from a dvergr crate. Build clears the prefab's "New" child,
 * copies the crate's body and lid into it stretched by Stretch, and makes a second, collider-free
 * lid swung open about the back edge. Both lids are handed to the Container, which switches
 * between them. When the texture loads, the body's material is toned and cloned into dark iron for
 * the grate; the grate's glow plate and the torch embers are then given to an AlfarChestGlow.
 * Block is also used by the input chest for its inlay.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Eldividarkista: built from the dvergr storage crate, stretched, with an iron grate on its
    /// front that glows and sends up torch embers (<see cref="AlfarChestGlow"/>).
    /// </summary>
    public static class AlfarFireChest
    {
        private const string CrateName = "dvergrprops_crate";
        private const string EmbersSource = "fx_Torch_Carried";

        // How far the crate's body and lid are stretched per axis.
        private static readonly Vector3 Stretch = new Vector3(1.6f, 1.0f, 0.8f);
        /// <summary>
        /// Base ember colour; Build doubles it for the glow, so (1.0, 0.42, 0.10) becomes (2.0,
        /// 0.84, 0.20).
        /// </summary>
        private static readonly Color Ember = new Color(1.0f, 0.42f, 0.10f);

        // Front geometry in the chest's own space: the front plane, the lid's hinge height and the grate.
        private const float FrontZ = 0.412f;
        private const float LidY = 0.81f;
        private const float GrateWidth = 0.992f;
        private const int GrateGaps = 10;
        private const float GrateHeight = 0.36f;
        private const float GrateY = 0.42f;

        /// <summary>
        /// True when the prefab's parts were built from the dvergr crate; false leaves it the
        /// wood chest's look, which is still a working chest.
        /// </summary>
        public static bool Build(GameObject prefab)
        {
            // The crate and the embers are both read from Jotunn's prefab cache, so Build has to
            // run once the game's prefabs are loaded, or it returns false.
            GameObject crate = global::Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(CrateName);
            Transform crateParts = crate != null ? crate.transform.Find("new") : null;
            Transform container = prefab.transform.Find("New");
            // The crate's body and lid are among its first three parts.
            if (crateParts == null || crateParts.childCount < 3 || container == null)
            {
                global::Jotunn.Logger.LogWarning("[Alfar] No dvergr crate to build the Eldividarkista from; it keeps the wood chest's look.");
                return false;
            }

            // Children are removed from last to first, since each removal shifts the indexes of
            // those after it.
            for (int i = container.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(container.GetChild(i).gameObject);
            }
            // The LOD group is removed as well, so none is left over the parts that were just
            // destroyed.
            LODGroup lod = container.GetComponent<LODGroup>();
            if (lod != null)
            {
                Object.DestroyImmediate(lod);
            }

            // The body comes from the crate's first part and the lid from its third; the second
            // part is not copied.
            GameObject body = Object.Instantiate(crateParts.GetChild(0).gameObject, container, false);
            body.name = "body";
            body.transform.localScale = Vector3.Scale(body.transform.localScale, Stretch);

            GameObject lidClosed = Object.Instantiate(crateParts.GetChild(2).gameObject, container, false);
            lidClosed.name = "lid_closed";
            lidClosed.transform.localScale = Vector3.Scale(lidClosed.transform.localScale, Stretch);

            // The open lid is cloned from the already stretched closed lid, so it needs no second
            // scaling, and losing its colliders leaves the closed lid as the only one that can be
            // hit.
            GameObject lidOpen = Object.Instantiate(lidClosed, container, false);
            lidOpen.name = "lid_open";
            foreach (Collider collider in lidOpen.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(collider);
            }
            // The hinge lies at the back edge, since the front plane is at +FrontZ. Rotating the
            // lid's offset from the hinge and then adding the hinge back swings it 100° about the
            // X axis through that edge rather than about its own centre.
            Vector3 hinge = new Vector3(0f, LidY, -FrontZ);
            Quaternion tip = Quaternion.Euler(-100f, 0f, 0f);
            lidOpen.transform.localPosition = hinge + tip * (lidClosed.transform.localPosition - hinge);
            lidOpen.transform.localRotation = tip * lidClosed.transform.localRotation;
            lidOpen.SetActive(false);

            // Without a Container component the two lids are built but nothing switches between
            // them.
            Container containerComponent = prefab.GetComponent<Container>();
            if (containerComponent != null)
            {
                containerComponent.m_open = lidOpen;
                containerComponent.m_closed = lidClosed;
            }

            // When the texture fails to load, the crate keeps its own texture, no bar material is
            // made, and the grate's blocks keep the primitive's default material.
            Texture2D wood = PieceLook.LoadTexture("AlfarFireChest_d.png", false);
            if (wood != null)
            {
                PieceLook.Retexture(container, new System.Collections.Generic.Dictionary<string, Texture>
                {
                    { "Crate_d", wood },
                });
            }

            // With the new texture in place, the body's material is toned down, and the grate's bars
            // are made from a copy of it.
            Material bars = wood != null ? body.GetComponent<MeshRenderer>()?.sharedMaterial : null;
            // sharedMaterial is changed in place, so the body's own look changes here as well, and
            // only properties the shader has are set.
            if (bars != null)
            {
                if (bars.HasProperty("_BumpMap")) { bars.SetTexture("_BumpMap", null); }
                if (bars.HasProperty("_Metallic")) { bars.SetFloat("_Metallic", 0.6f); }
                if (bars.HasProperty("_Glossiness")) { bars.SetFloat("_Glossiness", 0.45f); }
            }
            Renderer glow;
            // AddEmbers parents the embers under the grate, so they move and are destroyed with
            // it.
            ParticleSystem embers = AddEmbers(BuildGrate(container, bars, out glow));
            AlfarChestGlow glowComponent = prefab.AddComponent<AlfarChestGlow>();
            glowComponent.Glows = new[] { glow };
            glowComponent.Embers = embers;
            glowComponent.GlowColor = Ember * 2f;
            // WoodOnly is true here and false on the input chest; its effect lies in
            // AlfarChestGlow.
            glowComponent.WoodOnly = true;
            return true;
        }

        /// <summary>
        /// The grate on the chest's front: a glowing back plate, a frame, upright bars and one cross bar.
        /// </summary>
        private static Transform BuildGrate(Transform visual, Material iron, out Renderer glow)
        {
            // The grate shares the parent's layer, as every block does, so it renders and is
            // culled like the rest of the chest.
            GameObject grateObject = new GameObject("grate");
            Transform grate = grateObject.transform;
            grate.SetParent(visual, false);
            grateObject.layer = visual.gameObject.layer;
            // The bars get their own material copy, so turning them dark does not recolour the
            // toned body.
            Material bars = iron != null ? new Material(iron) { name = "AlfarFireChest_bars" } : null;
            if (bars != null)
            {
                bars.SetTexture("_MainTex", null);
                bars.color = new Color(0.16f, 0.15f, 0.15f); // dark iron
            }

            // The glow plate sits just behind the bars.
            glow = Block(grate, "glow", new Vector3(0f, GrateY, FrontZ + 0.005f), new Vector3(GrateWidth, GrateHeight, 0.01f), bars)
                       .GetComponent<Renderer>();

            // Side posts at x = ±0.496, the grate's half width.
            foreach (float x in new[] { -0.5f * GrateWidth, 0.5f * GrateWidth })
            {
                Block(grate, "frame",
                    new Vector3(x, GrateY, FrontZ + 0.02f), new Vector3(0.07f * 0.5f, 0.395f, 0.04f), bars);
            }
            // Top and bottom rails at y = 0.42 ∓ 0.18, that is 0.24 and 0.60; they are 1.027 wide,
            // slightly wider than the grate, so they cover the posts' ends.
            foreach (float y in new[] { GrateY - 0.5f * GrateHeight, GrateY + 0.5f * GrateHeight })
            {
                Block(grate, "frame",
                    new Vector3(0f, y, FrontZ + 0.02f), new Vector3(1.027f, 0.07f * 0.5f, 0.04f), bars);
            }
            // Ten gaps, nine bars between them, and one cross bar through the middle.
            for (int bar = 1; bar < GrateGaps; bar++)
            {
                // Bars run from 1 to 9 only, so none lands on a side post. Example: bar 1 is at
                // −0.496 + 0.992 × 1/10 = −0.397 and bar 9 at +0.397.
                float x = -0.5f * GrateWidth + GrateWidth * bar / GrateGaps;
                Block(grate, "bar",
                    new Vector3(x, GrateY, FrontZ + 0.02f), new Vector3(0.022f, GrateHeight, 0.03f), bars);
            }
            // The cross bar is 2 mm further forward than the uprights, so the two do not share a
            // plane where they cross.
            Block(grate, "bar",
                new Vector3(0f, GrateY, FrontZ + 0.022f), new Vector3(GrateWidth, 0.022f, 0.03f), bars);
            return grate;
        }

        /// <summary>A textureless primitive, decorative only: colliders off so it can never snag.</summary>
        internal static GameObject Block(Transform parent, string name, Vector3 position, Vector3 size, Material material)
        {
            // DestroyImmediate removes the collider at once, which matters while a prefab is being
            // built rather than a live object.
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(block.GetComponent<Collider>());
            block.name = name;
            block.layer = parent.gameObject.layer;
            block.transform.SetParent(parent, false);
            block.transform.localPosition = position;
            block.transform.localScale = size;
            if (material != null)
            {
                block.GetComponent<Renderer>().sharedMaterial = material;
            }
            return block;
        }

        /// <summary>
        /// The carried torch's embers, rising from the top of the grate; null when the torch has none.
        /// </summary>
        private static ParticleSystem AddEmbers(Transform grate)
        {
            // When the torch prefab or its "Embers" child is missing, the glow component receives
            // null embers.
            GameObject source = global::Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(EmbersSource);
            Transform origin = source != null ? source.transform.Find("Embers") : null;
            if (origin == null)
            {
                global::Jotunn.Logger.LogWarning("[Alfar] No torch embers for the Eldividarkista; its grate glows without sparks.");
                return null;
            }
            GameObject embers = Object.Instantiate(origin.gameObject, grate, false);
            embers.name = "embers";
            // The emitter sits on the top rail (y = 0.60), 3 cm in front of the bars at z = 0.462.
            embers.transform.localPosition = new Vector3(0f, GrateY + 0.5f * GrateHeight, FrontZ + 0.050f);
            embers.transform.localRotation = Quaternion.identity;
            return embers.GetComponent<ParticleSystem>();
        }
    }
}

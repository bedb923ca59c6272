/*
 * Rebuilds a chest prefab from the dvergr treasure chest. Build clears the prefab's "New" child
 * and copies the body and both lids into it at 1.2× scale, then gives the Container the lids to
 * switch between. When the new wood texture loads, it retextures the copies and swaps each dvergr
 * metal material for one recoloured copy. It then lays glowing strips on the closed lid and hands
 * their renderers to an AlfarChestGlow. If the texture is missing, the copied chest stays as it
 * is, with no trim change and no glow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Inngangskista: built from the dvergr treasure chest, scaled up, with its metal trim
    /// recoloured and glowing strips set into the top of the closed lid.
    /// </summary>
    public static class AlfarInputChest
    {
        private const string SourceName = "TreasureChest_dvergrtown";

        /// <summary>
        /// Copy multiplies both a part's position and its scale by this factor, so parts keep their
        /// relative places as they grow.
        /// </summary>
        private const float SourceScale = 1.2f;

        // The lid top's height and half-extents, measured on the scaled mesh, and the inlay's inset and width.
        private const float MeshScale = 1.8f;
        /// <summary>
        /// Measured after scaling, as the comment above says; the lid's half-sizes work out to
        /// 0.756 on X and 0.432 on Z.
        /// </summary>
        private const float LidTop = 0.864f;
        private const float LidHalfX = 0.42f * MeshScale;
        private const float LidHalfZ = 0.24f * MeshScale;
        private const float InlayInset = 0.1f;
        private const float InlayWidth = 0.03f;

        // Colours of the metal trim and of the glowing inlay.
        private static readonly Color Trim = new Color(0.9f, 0.95f, 1.0f);
        private static readonly Color Inlay = new Color(0.35f, 0.9f, 1.0f);

        /// <summary>
        /// True when <see cref="SourceName"/>'s dvergr chest was copied; false leaves the prefab with
        /// the wood chest's look, which is still a working chest.
        /// </summary>
        public static bool Build(GameObject prefab)
        {
            // The body and both lids must all be found; any one missing leaves the prefab
            // untouched.
            GameObject source = global::Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(SourceName);
            Transform sourceParts = source != null ? source.transform.Find("New") : null;
            Transform chestBody = sourceParts != null ? sourceParts.Find("stonechest") : null;
            Transform closedLid = sourceParts != null ? sourceParts.Find("stonechesttop_closed") : null;
            Transform openLid = sourceParts != null ? sourceParts.Find("stonechesttop_open") : null;
            Transform container = prefab.transform.Find("New");
            if (chestBody == null || closedLid == null || openLid == null || container == null)
            {
                global::Jotunn.Logger.LogWarning("[Alfar] No dvergr chest to build the Inngangskista from; it keeps the wood chest's look.");
                return false;
            }

            // Children are removed from last to first, since each removal shifts the indexes of
            // those after it.
            for (int i = container.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(container.GetChild(i).gameObject);
            }
            // The old LOD group goes too, so none is left over the destroyed parts.
            LODGroup lod = container.GetComponent<LODGroup>();
            if (lod != null)
            {
                Object.DestroyImmediate(lod);
            }

            Copy(chestBody, container, "body");
            GameObject lidClosed = Copy(closedLid, container, "lid_closed");
            GameObject lidOpen = Copy(openLid, container, "lid_open");
            lidOpen.SetActive(false); // Container swaps the lids when opened.

            Container containerComponent = prefab.GetComponent<Container>();
            if (containerComponent != null)
            {
                containerComponent.m_open = lidOpen;
                containerComponent.m_closed = lidClosed;
            }

            // Returning true here keeps the copied chest with its dvergr look; the glow component
            // is then never added.
            Texture2D wood = PieceLook.LoadTexture("AlfarInputChest_d.png", false);
            if (wood == null)
            {
                return true;
            }
            PieceLook.Retexture(container, new Dictionary<string, Texture>
            {
                { "dvergrchestWorn_d", wood },
            });

            // Each dvergr metal material on the copied parts is swapped for one recoloured copy, so
            // parts that shared a material still do. A material already carrying the suffix is kept
            // and the first of them serves as the base of the inlay's material.
            var replaced = new Dictionary<Material, Material>();
            Material panel = null;
            // The pass includes inactive renderers, such as the hidden open lid, so both lids get
            // the same trim.
            foreach (Renderer renderer in container.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null)
                    {
                        continue;
                    }
                    // Materials already ending in "_rov" are left alone, and the first one found
                    // becomes the inlay's base; with none found, the inlay keeps the primitive's
                    // default material.
                    if (material.name.EndsWith("_rov"))
                    {
                        panel = panel ?? material;
                        continue;
                    }
                    // Only materials named with the "dvergr_metal_furnmiture" prefix are
                    // recoloured; all others stay shared with the source.
                    if (material.name.StartsWith("dvergr_metal_furnmiture"))
                    {
                        if (!replaced.TryGetValue(material, out Material swapped))
                        {
                            swapped = new Material(material) { name = material.name + "_rov" };
                            swapped.color = Trim;
                            if (swapped.HasProperty("_MetalColor"))
                            {
                                swapped.SetColor("_MetalColor", Trim);
                            }
                            replaced[material] = swapped;
                        }
                        materials[i] = swapped;
                    }
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back for the swap to take effect.
                renderer.sharedMaterials = materials;
            }

            // The glow is added only when the texture loaded, since this point is reached only in
            // that case.
            AlfarChestGlow glow = prefab.AddComponent<AlfarChestGlow>();
            glow.Glows = BuildInlay(lidClosed.transform, panel);
            glow.GlowColor = Inlay * 1.6f;
            glow.WoodOnly = false;
            return true;
        }

        private static GameObject Copy(Transform part, Transform parent, string name)
        {
            GameObject copy = Object.Instantiate(part.gameObject, parent, false);
            copy.name = name;
            // Position and scale are multiplied by the factor; rotation is copied unchanged.
            copy.transform.localPosition = part.localPosition * SourceScale;
            copy.transform.localScale = part.localScale * SourceScale;
            // Every nested part takes the container's layer, so the copies render like the rest of
            // the prefab.
            foreach (Transform piece in copy.GetComponentsInChildren<Transform>(true))
            {
                piece.gameObject.layer = parent.gameObject.layer;
            }
            return copy;
        }

        /// <summary>
        /// Four strips on the lid top, inset from its rim and 4 mm above it, two along each axis, with
        /// their own material (<see cref="AlfarChestGlow"/> lights them). Parented to the lid, so
        /// opening it carries them away with the top.
        /// </summary>
        private static Renderer[] BuildInlay(Transform lid, Material panel)
        {
            // A dark copy of the panel material, with no texture, is made so that AlfarChestGlow
            // can light the strips without changing the trim.
            Material strips = panel != null ? new Material(panel) { name = "AlfarInputChest_inlay" } : null;
            if (strips != null)
            {
                strips.SetTexture("_MainTex", null);
                strips.color = new Color(0.08f, 0.12f, 0.16f); // dark base colour
            }

            // The strips are children of the lid and inherit its scale, so every size is divided
            // by it. Only the X scale is used, which assumes the lid is scaled evenly on all axes.
            float inverseScale = 1f / lid.localScale.x; // sizes are given in the chest's units
            // Example: 0.756 − 0.1 = 0.656 and 0.432 − 0.1 = 0.332, so the strips sit at y =
            // 0.868.
            float halfX = LidHalfX - InlayInset;
            float halfZ = LidHalfZ - InlayInset;
            float y = LidTop + 0.004f;
            var renderers = new List<Renderer>();
            // The two long strips at z = ±0.332 run 2 × 0.656 + 0.03 = 1.342 along X; the extra
            // width covers the corners where they meet the short strips.
            foreach (float offset in new[] { -halfZ, halfZ })
            {
                renderers.Add(Strip(lid, new Vector3(0f, y, offset) * inverseScale,
                    new Vector3(2f * halfX + InlayWidth, 0.01f, InlayWidth) * inverseScale, strips));
            }
            // The two short strips at x = ±0.656 run 0.664 along Z and end within the long strips.
            foreach (float offset in new[] { -halfX, halfX })
            {
                renderers.Add(Strip(lid, new Vector3(offset, y, 0f) * inverseScale,
                    new Vector3(InlayWidth, 0.01f, 2f * halfZ) * inverseScale, strips));
            }
            return renderers.ToArray();
        }

        private static Renderer Strip(Transform lid, Vector3 position, Vector3 size, Material material)
        {
            GameObject strip = AlfarFireChest.Block(lid, "inlay", position, size, material);
            return strip.GetComponent<Renderer>();
        }
    }
}

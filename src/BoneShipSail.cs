/*
 * Replaces every sail material on a ship prefab with a copy that carries a procedurally drawn
 * texture. Apply walks the prefab's renderers, picks out materials with IsSail, and clones each
 * distinct one once. Each clone's texture is drawn from a seed made of the ship's and the
 * material's name hashes. Draw fills a 256-square texture by calling Pixel for each texel, and
 * Pixel layers Fbm and ValueNoise, both built on Hash, into colour and alpha. The same seed always
 * gives the same texture.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Gives a bone ship a rotted sail: every sail material on the prefab is
    /// cloned and given a drawn texture of dark, worn cloth, ragged at its
    /// edges and holed through. The material is cloned before it is changed,
    /// because the prefab's is a shared asset.
    /// </summary>
    public static class BoneShipSail
    {
        /// <summary>Width and height of the drawn texture.</summary>
        private const int Size = 256;

        /// <summary>Where the large-scale wear breaks through the cloth.</summary>
        private const float TearThreshold = 0.62f;
        /// <summary>Where the fine-scale wear breaks through the cloth.</summary>
        private const float ShredThreshold = 0.70f;

        public static void Apply(GameObject prefab, string shipName)
        {
            System.Collections.Generic.Dictionary<Material, Material> clones
                = new System.Collections.Generic.Dictionary<Material, Material>();
            // Each ship's name gives its own seed, and each material's name is added to it below,
            // so two sails on one ship get different seeds.
            int seed = shipName.GetHashCode();

            // Inactive renderers are searched too; particle and line renderers are skipped.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer || renderer is LineRenderer)
                {
                    continue;
                }
                // sharedMaterials hands back an array, so the changes are written back at the end,
                // and only when a slot was replaced.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material original = materials[i];
                    if (!IsSail(original))
                    {
                        continue;
                    }
                    Material cloned;
                    // The dictionary means a material shared by several renderers is cloned and
                    // drawn only once, and every renderer then shares that one clone.
                    if (!clones.TryGetValue(original, out cloned))
                    {
                        cloned = new Material(original) { name = original.name + "_bone" };
                        cloned.SetTexture("_MainTex", Draw(seed + original.name.GetHashCode()));
                        // White, so the original tint does not colour the drawn texture.
                        cloned.SetColor("_Color", Color.white);
                        clones[original] = cloned;
                    }
                    materials[i] = cloned;
                    changed = true;
                }
                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }

            // No clone means no material passed IsSail, and the prefab keeps its own sails.
            if (clones.Count == 0)
            {
                Jotunn.Logger.LogWarning("[BoneShip] " + shipName + ": no sail material found, the sail is left as it is.");
            }
        }

        /// <summary>A sail is a textured material with "sail" in its name.</summary>
        private static bool IsSail(Material material)
        {
            if (material == null || material.shader == null)
            {
                return false;
            }
            if (!material.HasProperty("_MainTex"))
            {
                return false;
            }
            string name = material.name.ToLowerInvariant();
            return name.Contains("sail");
        }

        /// <summary>
        /// The cloth: a dark, grained ground with a faint weave, holes where
        /// it has worn through, and an irregular margin so that its edge reads
        /// ragged rather than ruled.
        /// </summary>
        private static Texture2D Draw(int seed)
        {
            // Mipmaps are on. Pixels are sampled at their centres, (x + 0.5) / 256, so texel 0
            // reads u ≈ 0.002.
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "boneship_sail"
            };
            // Clamp keeps the bilinear filter from blending one edge with the opposite one.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                float v = (y + 0.5f) / Size;
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size;
                    pixels[y * Size + x] = Pixel(u, v, seed);
                }
            }
            tex.SetPixels32(pixels);
            // Apply(true, false) builds the mip levels from the new pixels and keeps the texture
            // readable.
            tex.Apply(true, false);
            return tex;
        }

        private static Color32 Pixel(float u, float v, int seed)
        {
            // The ground: grain over a faint weave running across the cloth.
            float grain = Fbm(u * 7f, v * 7f, seed + 3);
            float weave = 0.5f + 0.5f * Mathf.Sin(u * 90f + Fbm(u * 3f, v * 3f, seed + 5) * 6f);
            float shade = Mathf.Lerp(0.04f, 0.17f, grain) * Mathf.Lerp(0.85f, 1.05f, weave);
            Color colour = new Color(shade * 1f, shade * 0.97f, shade * 0.93f, 1f);

            // The holes: worn through at two scales. These go through the
            // cloth, so the alpha carries them.
            float wear = Fbm(u * 4f, v * 4f, seed + 11);
            float worn = Fbm(u * 13f, v * 13f, seed + 29);
            float alpha = 1f;
            // Each hole test is a soft step. Alpha is 0.5 exactly at the threshold and changes by
            // 14 per unit of noise, so a wear of 0.62 gives 0.5, 0.656 gives 0 and 0.584 gives 1.
            alpha = Mathf.Min(alpha, 0.5f + (TearThreshold - wear) * 14f);
            alpha = Mathf.Min(alpha, 0.5f + (ShredThreshold - worn) * 14f);

            // A band around the whole boundary, rough enough to be ragged.
            float edge = Mathf.Min(v, 1f - v);
            float wobble = ValueNoise(u * 22f, v * 3f, seed + 41);
            alpha = Mathf.Min(alpha, 0.5f + (edge - wobble * 0.16f) * 28f);
            float side = Mathf.Min(u, 1f - u);
            float sideWobble = ValueNoise(u * 3f, v * 20f, seed + 53);
            alpha = Mathf.Min(alpha, 0.5f + (side - sideWobble * 0.07f) * 28f);

            // The cloth darkens towards where it has worn through.
            float seam = Mathf.Clamp01((wear - 0.52f) * 8f);
            colour = Color.Lerp(colour, new Color(0.015f, 0.015f, 0.015f, 1f), seam * 0.8f);

            // Alpha is clamped here because the soft steps can go below 0 or above 1.
            colour.a = Mathf.Clamp01(alpha);
            return colour;
        }

        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // Inside unchecked, overflow wraps rather than throwing. The low 16 bits divided
                // by 65535 give a value from 0 to 1.
                int h = x * 374761393 + y * 668265263 + seed * 1442695041;
                h = (h ^ (h >> 13)) * 1274126177;
                return ((h ^ (h >> 16)) & 0xffff) / 65535f;
            }
        }

        /// <summary>Smooth noise, bilinear over a lattice of hashed values.</summary>
        private static float ValueNoise(float x, float y, int seed)
        {
            // FloorToInt picks the lattice cell, negative inputs included. The fractions are eased
            // with smoothstep so the noise shows no creases at cell borders.
            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float fx = x - x0;
            float fy = y - y0;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);

            float a = Hash(x0, y0, seed);
            float b = Hash(x0 + 1, y0, seed);
            float c = Hash(x0, y0 + 1, seed);
            float d = Hash(x0 + 1, y0 + 1, seed);

            // A bilinear blend of the four corner values, so the result stays between 0 and 1.
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        private static float Fbm(float x, float y, int seed)
        {
            // Four octaves with amplitudes 0.5, 0.25, 0.125 and 0.0625 sum to 0.9375, so dividing
            // by that brings the result back to 0 to 1. Each octave has its own seed and 2.03
            // times the previous frequency.
            float total = 0f;
            float amplitude = 0.5f;
            for (int i = 0; i < 4; i++)
            {
                total += amplitude * ValueNoise(x, y, seed + i * 17);
                x *= 2.03f;
                y *= 2.03f;
                amplitude *= 0.5f;
            }
            return total / 0.9375f;
        }
    }
}

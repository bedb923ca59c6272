/*
 * Changes how a built piece looks without touching the game's shared materials. Tint multiplies
 * base colours, Rehue moves lights, particle start colours and glowing materials to one hue while
 * keeping each one's brightness, and Retexture swaps textures by name. LoadTexture decodes
 * embedded PNGs. Each call keeps its own copy map, so a material used by several renderers under
 * the root is copied once by CopyOf and every slot points at that copy. The map is not kept
 * between calls, so a second call copies the copies again.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    public static class PieceLook
    {
        //Looked up by name, since the type lives in an assembly this one does not reference
        private static readonly MethodInfo LoadImage = System.Type.GetType(
                "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        public static void Tint(Transform root, Color tint)
        {
            if (root == null) return;

            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();

            //A piece's fire and smoke are particle systems, and are left in their own colours
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer) continue;

                // sharedMaterials hands back an array, so changes take effect only when it is
                // assigned back below.
                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                {
                    //Shared across the game, so tinted in a private copy
                    Material copy = CopyOf(materials[index], copies);
                    // An empty slot gets no copy and stays null.
                    if (copy == null) continue;

                    if (copy.HasProperty("_Color"))
                        copy.SetColor("_Color", copy.GetColor("_Color") * tint);

                    materials[index] = copy;
                }

                renderer.sharedMaterials = materials;
            }
        }

        //Recolours the light of a piece: its lights, flames and glowing materials
        public static void Rehue(Transform root, Color glow)
        {
            if (root == null) return;

            //The colour a torch throws, and the colour the flame itself starts with
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
                if (light != null) light.color = glow;

            foreach (ParticleSystem flame in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (flame == null) continue;

                ParticleSystem.MainModule main = flame.main;
                // A single colour replaces the whole start colour, including any gradient or
                // random range it had.
                main.startColor = new ParticleSystem.MinMaxGradient(glow);
            }

            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;

                bool particles = renderer is ParticleSystemRenderer;

                Material[] materials = renderer.sharedMaterials;
                bool touched = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material stock = materials[index];
                    if (stock == null) continue;

                    bool glows = stock.HasProperty("_EmissionColor") &&
                                 Brightness(stock.GetColor("_EmissionColor")) > 0.01f;
                    // Particle materials are recoloured even without emission; other materials
                    // that do not glow stay stock and shared.
                    if (!glows && !particles) continue;

                    //Shared across the world, so recoloured in a private copy
                    Material copy = CopyOf(stock, copies);

                    if (glows) Recolour(copy, "_EmissionColor", glow);

                    if (particles)
                    {
                        Recolour(copy, "_Color", glow);
                        Recolour(copy, "_TintColor", glow);
                    }

                    materials[index] = copy;
                    touched = true;
                }

                if (touched) renderer.sharedMaterials = materials;
            }
        }

        //Keeps the stock brightness and alpha, and takes the hue of the glow
        private static void Recolour(Material material, string property, Color glow)
        {
            if (!material.HasProperty(property)) return;

            Color stock = material.GetColor(property);
            // Example: a stock colour of (0.8, 0.4, 0.2, 0.5) has a brightness of 0.8, so a glow
            // of (0, 1, 0.5) gives (0, 0.8, 0.4) with alpha kept at 0.5.
            Color next  = glow * Brightness(stock);
            next.a      = stock.a;

            material.SetColor(property, next);
        }

        //One number for how bright a colour is
        private static float Brightness(Color colour) =>
            Mathf.Max(colour.r, Mathf.Max(colour.g, colour.b));

        //Replaces the stock piece's textures with custom ones. A piece's children can share one
        //`Material` instance, so each distinct material is copied once and the copy is kept in
        //place of every slot that used it. A texture name absent from `replacements` is left alone
        public static void Retexture(Transform root, IDictionary<string, Texture> replacements)
        {
            if (root == null) return;

            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer) continue;

                Material[] materials = renderer.sharedMaterials;
                bool touched = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material stock = materials[index];
                    if (stock == null) continue;

                    //The names are walked straight out of the stock material
                    foreach (string property in stock.GetTexturePropertyNames())
                    {
                        Texture held = stock.GetTexture(property);
                        // Matched by the name of the texture in use, not by the property name.
                        if (held == null || !replacements.TryGetValue(held.name, out Texture replacement)) continue;

                        Material copy = CopyOf(stock, copies);
                        copy.SetTexture(property, replacement);
                        materials[index] = copy;
                        touched = true;
                    }
                }

                if (touched) renderer.sharedMaterials = materials;
            }
        }

        //Reads an embedded PNG, decoded by Unity itself. `linear` is set for textures that are
        //data rather than colour, so colour management must not touch them
        public static Texture2D LoadTexture(string resource, bool linear = false)
        {
            using (Stream stream = typeof(PieceLook).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    Logger.LogWarning($"No embedded texture '{resource}'.");
                    return null;
                }

                // Stream.Read may return fewer bytes than asked for, so it is called until the
                // buffer is full.
                byte[] bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length) read += stream.Read(bytes, read, bytes.Length - read);

                // A 2x2 placeholder that LoadImage resizes and fills from the PNG.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear)
                {
                    name       = Path.GetFileNameWithoutExtension(resource),
                    anisoLevel = 4
                };

                // The third argument marks the texture non-readable once loaded, so its CPU-side
                // copy is freed.
                if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { texture, bytes, true }))
                {
                    Logger.LogWarning($"Embedded texture '{resource}' would not decode.");
                    return null;
                }
                return texture;
            }
        }

        private static Material CopyOf(Material source, Dictionary<Material, Material> copies)
        {
            if (source == null) return null;
            if (!copies.TryGetValue(source, out Material copy))
            {
                // The suffix tells a copy apart from the stock material by name.
                copy = new Material(source) { name = source.name + "_rov" };
                copies[source] = copy;
            }
            return copy;
        }
    }
}

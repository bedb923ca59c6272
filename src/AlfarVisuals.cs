/*
 * Builds and keeps up the Alfar look on a player. It covers body scale, a bald head, two black
 * eyes on the head bone, an Archon light, and a grey skin texture. The race comes from the
 * networked ZDO string, with the player's custom data as a fallback. The Apply and Sync methods
 * first look for what they built earlier (by object name, scale match or cached texture) and only
 * change what differs, so they can be called repeatedly. Shared static caches hold the resolved
 * eye shader, the grey copy of each skin texture, and each material's original texture for
 * restoring.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace RacesOfValheim
{
    public static class AlfarVisuals
    {
        const string EyesName = "AlfarEyes";
        const string HeadBoneName = "Head";

        /// <summary>
        /// The ZDO value is read first, so remote players report their synced race. A null player,
        /// an invalid view or an empty string falls through to custom data and then to "Human".
        /// </summary>
        public static string GetPlayerRace(Player player)
        {
            if (player == null) return "Human";
            var zNet = player.GetComponent<ZNetView>();
            if (zNet != null && zNet.IsValid())
            {
                var raceStr = zNet.GetZDO().GetString("RacesOfValheim_Race");
                if (!string.IsNullOrEmpty(raceStr))
                {
                    return raceStr;
                }
            }
            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out var val))
            {
                return val;
            }
            return "Human";
        }

        public static bool IsAlfarPlayer(Player player)
        {
            return GetPlayerRace(player) == "Alfar";
        }

        // scales the player's visual to the configured Alfar size, larger again for an Archon
        public static void ApplyScale(Player player, bool isAlfar)
        {
            if (player == null) return;
            var visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            if (visual == null) return;

            // Width scales x and z, and height scales y. Width 0.9, height 1.1 and ArchonScale 1.2
            // give (0.9, 1.1, 0.9) normally and (1.08, 1.32, 1.08) for an Archon.
            var normal = new Vector3(AlfarConfig.WidthScale.Value, AlfarConfig.HeightScale.Value, AlfarConfig.WidthScale.Value);
            var archon = normal * AlfarPowerConfig.ArchonScale.Value;
            var isArchon = isAlfar && AlfarArchon.IsArchon(player);
            var current = visual.transform.localScale;
            var desired = isArchon ? archon : normal;
            if (!isAlfar)
            {
                // only resets a scale that this applied
                if (!LooksLike(current, normal) && !LooksLike(current, archon)) return;
                desired = Vector3.one;
            }
            // The scale is written only when it really differs, so repeated calls leave the
            // transform alone.
            if (!LooksLike(current, desired)) visual.transform.localScale = desired;
        }

        /// <summary>
        /// The per-axis tolerance of 0.001 lets the floating-point results of the scale maths still
        /// count as a match.
        /// </summary>
        static bool LooksLike(Vector3 a, Vector3 b)
        {
            return Mathf.Abs(a.x - b.x) < 0.001f && Mathf.Abs(a.y - b.y) < 0.001f && Mathf.Abs(a.z - b.z) < 0.001f;
        }

        const string GlowName = "AlfarArchonGlow";
        /// <summary>
        /// Keyed by the source texture. Its values also serve to recognise materials whose texture
        /// has already been swapped.
        /// </summary>
        static readonly Dictionary<Texture, Texture2D> greyOf = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// Keyed by material instance, holding the texture to put back when the grey look is
        /// removed.
        /// </summary>
        static readonly Dictionary<Material, Texture> originalTexture = new Dictionary<Material, Texture>();

        public static void ApplyHairless(Player player)
        {
            if (player == null) return;
            var vis = player.GetComponent<VisEquipment>();
            if (vis == null) return;
            // hair and beard live on this same VisEquipment, so clearing them leaves a bald head
            vis.SetHairItem(0);
            vis.SetBeardItem(0);
        }

        // two black spheres in front of the face, parented to the Head bone so they follow
        // the head turn
        public static void ApplyEyes(Player player)
        {
            if (player == null) return;

            var head = FindBone(player, HeadBoneName);
            if (head == null) return;

            // Only the head bone's direct children are searched, by name.
            var existing = head.Find(EyesName);

            // not an Alfar, or dead: nothing shows
            if (!IsAlfarPlayer(player) || player.IsDead())
            {
                if (existing != null)
                {
                    // Destroy takes effect after the current frame, so the rename stops a later
                    // Find in the same frame from returning the dying holder.
                    existing.name = "AlfarEyes_Removed";
                    Object.Destroy(existing.gameObject);
                }
                return;
            }

            if (existing == null)
            {
                // the eyes are only built while the player is not attached, attacking or sleeping
                if (player.IsAttached() || player.IsAttachedToShip() || player.InAttack() || player.IsSleeping())
                    return;
                // BuildEyes returns null while no shader resolves. The check below then stops
                // here, and a later call tries again.
                existing = BuildEyes(player, head);
            }

            if (existing == null) return;

            // Placement runs on every call, so changes to config or tuning show up without
            // rebuilding.
            PlaceEyes(player, existing);
        }

        static void PlaceEyes(Player player, Transform holder)
        {
            var frame = holder.GetComponent<EyeFrame>();
            // A holder without an EyeFrame gets no placement.
            if (frame == null) return;
            // These starting values are passed by ref, so AdjustEyes can replace them. Below,
            // baseHeight feeds the height and baseSeparation feeds the side separation.
            var baseHeight = AlfarConfig.EyeHeight; var baseSeparation = AlfarConfig.EyeSeparation; var eyeSizeMultiplier = AlfarConfig.EyeSizeMultiplier.Value;
            PlayerFace.AdjustEyes(player, ref baseHeight, ref baseSeparation, ref eyeSizeMultiplier);

            // The eye rotation is aligned to the measured face axes, not to the bone's raw axes.
            var faceRotation = Quaternion.LookRotation(frame.LocalForward, frame.LocalUp);

            for (int i = 0; i < holder.childCount; i++)
            {
                var eye = holder.GetChild(i);
                // BuildEyes makes exactly two children: child 0 sits on the negative right side
                // and child 1 on the positive side.
                float side = i == 0 ? -1f : 1f;
                var forward = AlfarConfig.EyeForward; var height = baseHeight; var separation = baseSeparation; var diameterMult = eyeSizeMultiplier;
                var wrap = AlfarConfig.EyeWrap; var slant = AlfarConfig.EyeSlant; var pitchDelta = 0f;
                // per-eye tuning, mirrored by the side sign below
                var et = RaceEyeTuning.For("Alfar", player, side);
                if (et != null)
                {
                    forward += et.Forward; height += et.Height; separation += et.Separation; diameterMult *= et.Size;
                    pitchDelta = et.RotX; wrap += et.RotY; slant += et.RotZ;
                }
                // Offsets are in centimetres along the face axes. Untuned child 0 gets
                // forward*0.09 + up*0.183 - right*0.037, which becomes 0.0009, 0.00183 and
                // -0.00037 local units after the 0.01 factor.
                var offsetCm = (frame.LocalForward * forward)
                             + (frame.LocalUp * height)
                             + (frame.LocalRight * (side * separation));
                eye.localPosition = offsetCm * 0.01f;
                // Yaw and roll are multiplied by the side sign so the two eyes mirror each other.
                // Pitch is shared.
                eye.localRotation = faceRotation * Quaternion.Euler(pitchDelta, wrap * side, slant * side); // per-eye tilt offsets
                // With diameterMult 1 the eye is EyeExtent times 0.01. A multiplier of 2 doubles
                // that.
                eye.localScale = AlfarConfig.EyeExtent * (diameterMult * 0.01f);
            }
        }

        // the eye holder on the head bone with its measured face frame and two collider-free spheres
        static Transform BuildEyes(Player player, Transform headBone)
        {
            var shader = ResolveShader(player);
            // Without a shader no holder is created, so no partly built eyes stay on the head.
            if (shader == null) return null;

            var holder = new GameObject(EyesName);
            // The holder is parented without keeping its world position and reset to identity, so
            // it shares the head bone's frame exactly.
            holder.transform.SetParent(headBone, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;
            var frame = holder.AddComponent<EyeFrame>();
            // The measured axes are written straight into the EyeFrame fields that PlaceEyes
            // reads.
            RigBindPose.MeasureHeadFrame(player, headBone, "Alfar", out frame.LocalForward, out frame.LocalUp, out frame.LocalRight);

            for (int i = 0; i < 2; i++)
            {
                var eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                eye.name = "Eye" + i;
                // CreatePrimitive adds a collider. Removing it keeps the spheres out of physics.
                foreach (var collider in eye.GetComponents<Collider>()) Object.Destroy(collider);
                eye.transform.SetParent(holder.transform, false);
                eye.transform.localPosition = Vector3.zero;
                eye.transform.localRotation = Quaternion.identity;
                // The eyes start at zero scale and only get a size once PlaceEyes runs.
                eye.transform.localScale = Vector3.zero;
                var renderer = eye.GetComponent<Renderer>();
                // Each eye gets its own new material instance.
                renderer.material = BlackMaterial(shader);
                frame.Materials.Add(renderer.sharedMaterial);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return holder.transform;
        }

        class EyeFrame : MonoBehaviour
        {
            /// <summary>
            /// These are the face axes in the head bone's local space. The defaults are the plain
            /// Unity axes, used until MeasureHeadFrame overwrites them.
            /// </summary>
            public Vector3 LocalForward = Vector3.forward, LocalUp = Vector3.up, LocalRight = Vector3.right;
            public readonly List<Material> Materials = new List<Material>();

            void OnDestroy()
            {
                foreach (var m in Materials) if (m != null) Destroy(m);
            }
        }

        // the creature shader, looked up by name or taken off a vanilla creature prefab
        static Shader cachedShader;
        /// <summary>
        /// This is set only on success, so a failed lookup is retried on each call.
        /// </summary>
        static bool shaderResolved;

        static Shader ResolveShader(Player player)
        {
            if (shaderResolved) return cachedShader;

            var shader = Shader.Find("Custom/Creature");
            if (shader == null && ZNetScene.instance != null)
            {
                // If the shader is not found by name, the shader is copied from the first renderer
                // on this creature prefab, including inactive children.
                var prefab = ZNetScene.instance.GetPrefab("Deathsquito");
                var renderer = prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null;
                if (renderer != null && renderer.sharedMaterial != null) shader = renderer.sharedMaterial.shader;
            }

            // nothing resolved: without a live network view the plain fallback is used,
            // otherwise nothing is built and the next call tries again
            if (shader == null)
            {
                var zNet = player != null ? player.GetComponent<ZNetView>() : null;
                // The fallback shader is returned but never cached.
                if (zNet == null || !zNet.IsValid()) return Shader.Find("Sprites/Default");
                return null;
            }

            Jotunn.Logger.LogInfo("[Alfar] Eye shader resolved to '" + shader.name + "'.");
            shaderResolved = true;
            cachedShader = shader;
            return cachedShader;
        }

        // flat black, no emission, glossy and non-metallic where the shader has those properties
        static Material BlackMaterial(Shader shader)
        {
            // Only the properties a given shader actually exposes are set, so any shader works
            // here.
            var mat = new Material(shader);
            mat.color = Color.black;
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.8f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.8f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            return mat;
        }

        // Archons wear the Archon colour, every other Alfar the configured skin
        public static Color SkinFor(Player player)
        {
            if (!AlfarArchon.IsArchon(player)) return AlfarConfig.SkinColor.Value;
            return AlfarPowerConfig.ArchonColor.Value;
        }

        // a point light above the head of a living Alfar Archon
        public static void ApplyArchonGlow(Player player)
        {
            if (player == null) return;

            // The glow is found by name among the player's direct children, so only one is ever
            // kept.
            var existing = player.transform.Find(GlowName);
            if (!IsAlfarPlayer(player) || !AlfarArchon.IsArchon(player) || player.IsDead())
            {
                if (existing != null) Object.Destroy(existing.gameObject);
                return;
            }
            if (existing == null)
            {
                var go = new GameObject(GlowName);
                go.transform.SetParent(player.transform, false);
                // The light sits 1.2 units above the player's origin and has no shadows, so it
                // adds no shadow cost.
                go.transform.localPosition = Vector3.up * 1.2f;
                existing = go.transform;
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 9f;
                light.intensity = 3f;
                light.shadows = LightShadows.None;
            }
            // The colour is refreshed on every call, so a config change recolours an existing
            // light.
            var lightComp = existing.GetComponent<Light>();
            if (lightComp != null) lightComp.color = AlfarPowerConfig.ArchonColor.Value;
        }

        // a greyscale copy of the texture, made once per source and cached
        static Texture2D Desaturated(Texture source)
        {
            // Unity's null check also treats a destroyed cached texture as missing, so it gets
            // rebuilt.
            if (greyOf.TryGetValue(source, out var cached) && cached != null) return cached;

            // Blitting into a temporary render texture first lets ReadPixels copy a source that is
            // not CPU-readable.
            var tmp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previous active target is restored in finally, so other rendering is not left
            // pointing at the temporary.
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, tmp);
                RenderTexture.active = tmp;
                cached = new Texture2D(source.width, source.height, TextureFormat.RGBA32, mipChain: true);
                cached.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);

                var pixels = cached.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    // Rec. 601 luminance weights are used, and the byte cast truncates. A pixel of
                    // (200, 100, 50) gives 59.8 + 58.7 + 5.7 = 124.2, which becomes grey 124.
                    // Alpha is kept.
                    var grey = (byte)(p.r * 0.299f + p.g * 0.587f + p.b * 0.114f);
                    pixels[i] = new Color32(grey, grey, grey, p.a);
                }
                cached.SetPixels32(pixels);
                // Apply uploads the pixels to the GPU and rebuilds the mip chain.
                cached.Apply(updateMipmaps: true);
                cached.name = source.name + "_AlfarGrey";
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[Alfar] Could not make the grey skin texture: " + e.Message);
                // On failure nothing is cached, so the caller skips the material and the next call
                // tries again.
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(tmp);
            }

            // Only a texture that finished successfully reaches the cache.
            greyOf[source] = cached;
            return cached;
        }

        // swaps the body model's skin textures to their greyscale copies, or back to the originals
        public static void ApplyGreyTexture(VisEquipment vis, bool on)
        {
            if (vis == null || vis.m_bodyModel == null) return;
            foreach (var mat in vis.m_bodyModel.materials)
            {
                // Only materials that expose both skin colour and main texture count as skin.
                if (mat == null || !mat.HasProperty("_SkinColor") || !mat.HasProperty("_MainTex")) continue;
                var tex = mat.GetTexture("_MainTex");
                if (on)
                {
                    // a texture that is already one of the grey copies means the swap already ran
                    if (tex == null) continue;
                    bool alreadyGrey = false;
                    // A linear search over every cached grey texture.
                    foreach (var grey in greyOf.Values)
                    {
                        if (grey == tex) { alreadyGrey = true; break; }
                    }
                    if (alreadyGrey) continue;
                    var greyTex = Desaturated(tex);
                    if (greyTex == null) continue;
                    // The original is recorded before the swap, keyed by this material instance.
                    originalTexture[mat] = tex;
                    mat.SetTexture("_MainTex", greyTex);
                }
                else
                {
                    // The original texture is restored if one was recorded. The entry is removed
                    // either way, so a second call does nothing.
                    if (originalTexture.TryGetValue(mat, out var raw) && raw != null)
                    {
                        mat.SetTexture("_MainTex", raw);
                    }
                    originalTexture.Remove(mat);
                }
            }
        }

        // greys the body texture and, when the skin colour has drifted from the target,
        // has vanilla redo its colours
        public static void SyncSkin(Player player, bool isAlfar)
        {
            if (player == null) return;
            var vis = player.GetComponent<VisEquipment>();
            if (vis == null || vis.m_bodyModel == null) return;

            if (!isAlfar)
            {
                // Restoring is skipped entirely when nothing has been recorded.
                if (originalTexture.Count > 0) ApplyGreyTexture(vis, false);
                return;
            }

            ApplyGreyTexture(vis, true);

            // Only the first material's skin colour is compared against the target.
            var material = vis.m_bodyModel.material;
            if (material == null || !material.HasProperty("_SkinColor")) return;

            var target = SkinFor(player);
            var current = material.GetColor("_SkinColor");
            // Each RGB channel has a tolerance of 0.01, and alpha is ignored.
            if (Mathf.Abs(current.r - target.r) < 0.01f &&
                Mathf.Abs(current.g - target.g) < 0.01f &&
                Mathf.Abs(current.b - target.b) < 0.01f)
            {
                return;
            }
            // VisEquipment's UpdateColors is invoked through reflection, and only when the colour
            // has drifted.
            Traverse.Create(vis).Method("UpdateColors").GetValue();
        }

        public static Transform RightHand(Player player)
        {
            // A null player gives null instead of a bone lookup.
            return player != null ? FindBone(player, "RightHand") : null;
        }

        /// <summary>
        /// An exact name match wins first. Failing that, the first bone whose name contains the
        /// target in any letter case is returned, so the order of the bones array decides among
        /// several matches.
        /// </summary>
        static Transform FindBone(Player player, string boneName)
        {
            var vis = player.GetComponent<VisEquipment>();
            if (vis == null || vis.m_bodyModel == null || vis.m_bodyModel.bones == null) return null;

            foreach (var bone in vis.m_bodyModel.bones)
            {
                if (bone != null && bone.name == boneName) return bone;
            }
            // secondary: any bone whose name contains the target, in case the exact name differs
            var lowered = boneName.ToLowerInvariant();
            foreach (var bone in vis.m_bodyModel.bones)
            {
                if (bone != null && bone.name.ToLowerInvariant().Contains(lowered)) return bone;
            }
            return null;
        }
    }
}

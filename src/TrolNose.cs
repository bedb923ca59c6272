/*
 * Gives Trol players a troll's nose, skin and hair colours and a body scale that every machine
 * shows alike. Once per process, EnsureCut cuts the nose from the troll creature's skinned mesh
 * into a standalone mesh and samples its texture's average colour. Each frame the Player.Update
 * postfix has the owner write its progression state, true-form flag, skin and hair colours, nose
 * flag and final nose tint to its ZDO. It then calls TrolNose.Apply, which uses local config for
 * the local player and ZDO values for everyone else, and eases the visual's scale toward a target.
 * The VisEquipment.UpdateColors postfix reads the same ZDO colours into the body, hair and beard
 * materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// The forest troll's own nose, cut out of the troll prefab's mesh, worn on the
    /// player's Head bone and recoloured like the rest of the character. The local
    /// player publishes whether it is worn and its colour on its ZDO, so every
    /// machine shows it the same way.
    public static class TrolNose
    {
        /// <summary>
        /// Looked up by exact name in Jotunn's prefab cache; the creature whose body mesh the nose
        /// is cut from.
        /// </summary>
        const string Creature = "Troll";
        /// <summary>
        /// Matched by exact name against the skinned renderer's bone list; the index found there is
        /// what each vertex's bone weights are compared against.
        /// </summary>
        const string NoseBone = "Nose";
        /// <summary>
        /// Names both the cut Mesh and the worn GameObject, and is passed to MeasureHeadFrame.
        /// </summary>
        const string HolderName = "TrolNose";

        /// The player body bone the worn nose is parented to.
        const string PlayerHeadBone = "Head";

        /// <summary>
        /// The owner writes whether it wears the nose; other machines read this bool in Apply with
        /// a default of false, so a player that never published shows no nose.
        /// </summary>
        public const string WornKey = "RacesOfValheim_TrolNose";
        /// <summary>
        /// Holds the owner's final tint RGB, already hue-corrected and strength-scaled, so other
        /// machines apply it without recomputing.
        /// </summary>
        public const string ColorKey = "RacesOfValheim_TrolNoseColor";

        /// <summary>
        /// A vertex belongs to the nose when its summed weight on the Nose bone reaches this; a
        /// vertex weighted 0.6 Nose / 0.4 Head is kept, one weighted 0.4 / 0.6 is not.
        /// </summary>
        const float MinWeight = 0.5f;

        /// The cut mesh comes out of the prefab at the creature's own scale. A worn nose
        /// is scaled down to this fraction, then by the wearer's body scale.
        const float NoseScale = 0.2f;

        /// Local offset from the Head anchor, along the measured right / up / forward axes.
        static readonly Vector3 Offset = new Vector3(0f, 0.15f, 0.09f);

        /// Extra rotation of the worn nose (pitch, yaw, roll), applied after the
        /// basis alignment.
        static readonly Vector3 Turn = new Vector3(-10f, 0f, 0f);

        /// <summary>
        /// Null until Bind runs, and Publish, LocalTint and Apply read their values, so Bind must
        /// run before the first Player.Update postfix.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> UseSkinColor;
        public static ConfigEntry<Color> CustomColor;
        public static ConfigEntry<bool> HueCorrection;
        public static ConfigEntry<float> TintStrength;

        /// <summary>
        /// All five settings share one section; BepInEx keeps the tint strength within 0.1 to 3.0.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Trol - Appearance", "Troll Nose", true,
                new ConfigDescription("Wear the forest troll's own nose. Other players see it too."));
            UseSkinColor = config.Bind("Trol - Appearance", "Troll Nose Uses Skin Color", true,
                new ConfigDescription("The troll nose takes your skin colour. Off: it uses Troll Nose Custom Color."));
            CustomColor = config.Bind("Trol - Appearance", "Troll Nose Custom Color",
                new Color(0.10f, 0.60f, 0.70f, 1f),
                new ConfigDescription("The troll nose's colour when Troll Nose Uses Skin Color is off."));
            HueCorrection = config.Bind("Trol - Appearance", "Troll Nose Hue Correction", true,
                new ConfigDescription("Cancels the blue of the troll's own nose texture before colouring it, so the colour comes out as picked. Off: the colour plainly multiplies the troll texture."));
            TintStrength = config.Bind("Trol - Appearance", "Troll Nose Tint Strength", 0.75f,
                new ConfigDescription("Brightness of the troll nose's colour. Below 1 darker, above 1 lighter.", new AcceptableValueRange<float>(0.1f, 3.0f)));
        }

        /// ---------------- cut ----------------

        static bool cutTried;
        /// <summary>
        /// Set together with noseMaterials only at the end of a successful cut; stays null after a
        /// failed one, which Apply and Publish treat as no nose.
        /// </summary>
        static Mesh noseMesh;
        static Material[] noseMaterials;

        /// The troll nose texture's own average colour, sampled once. The tint is
        /// divided by it before it is applied when hue correction is on.
        static Color? textureAverage;

        /// The mesh the Nose bone owns, cut out as its own Mesh: every triangle of every
        /// submesh whose three vertices are all weighted to the bone by at least
        /// MinWeight; the rest is discarded. Tried once; false if the prefab, its
        /// skinned mesh or the bone is missing, or the cut is empty.
        static bool EnsureCut()
        {
            // The cut is attempted once per process; after a failure every later call returns
            // false without looking at the prefab again.
            if (cutTried) return noseMesh != null;
            cutTried = true;

            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(Creature);
            if (prefab == null) { Warn("prefab 'Troll' not found."); return false; }

            // The renderer with the most vertices, inactive children included, is taken as the
            // troll body.
            SkinnedMeshRenderer smr = prefab
                .GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh != null)
                .OrderByDescending(r => r.sharedMesh.vertexCount)
                .FirstOrDefault();
            if (smr == null) { Warn("the troll has no skinned mesh."); return false; }

            Mesh body = smr.sharedMesh;
            // The vertex, normal, UV and weight arrays can only be read from a readable mesh.
            if (!body.isReadable) { Warn("the troll mesh is not readable."); return false; }

            // The position in smr.bones is the same index that BoneWeight.boneIndex0-3 refer to.
            int bone = System.Array.FindIndex(smr.bones, b => b != null && b.name == NoseBone);
            if (bone < 0) { Warn("the troll has no '" + NoseBone + "' bone."); return false; }

            // Normals and UVs may be shorter than the vertex array; Remap falls back to forward
            // and zero for indices they do not cover.
            Vector3[] verts = body.vertices;
            Vector3[] normals = body.normals;
            Vector2[] uvs = body.uv;
            BoneWeight[] weights = body.boneWeights;

            /// From the mesh's local space into the prefab root's.
            Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix * smr.transform.localToWorldMatrix;

            bool[] on = new bool[verts.Length];
            // Bounded by both arrays, so a vertex with no weight entry stays false and is never
            // kept.
            for (int v = 0; v < verts.Length && v < weights.Length; v++)
                on[v] = WeightOn(weights[v], bone) >= MinWeight;

            // Maps original vertex index to new index, so a vertex shared by several kept
            // triangles is emitted once.
            var remap = new Dictionary<int, int>();
            var newVerts = new List<Vector3>();
            var newNormals = new List<Vector3>();
            var newUvs = new List<Vector2>();

            // Returns the new index of an original vertex; on first use it appends the position
            // and normal, converted into the prefab root's space, plus the UV.
            int Remap(int i)
            {
                int at;
                if (remap.TryGetValue(i, out at)) return at;
                at = newVerts.Count;
                remap[i] = at;
                newVerts.Add(toRoot.MultiplyPoint3x4(verts[i]));
                newNormals.Add(i < normals.Length ? toRoot.MultiplyVector(normals[i]).normalized : Vector3.forward);
                newUvs.Add(i < uvs.Length ? uvs[i] : Vector2.zero);
                return at;
            }

            var subs = new List<List<int>>();
            var subMaterials = new List<Material>();
            Material[] bodyMaterials = smr.sharedMaterials;

            // Each submesh is filtered on its own; a submesh left with no triangle is dropped
            // together with its material, keeping the submesh and material lists aligned.
            for (int s = 0; s < body.subMeshCount; s++)
            {
                int[] tris = body.GetTriangles(s);
                var keep = new List<int>();
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    // A triangle is kept only when all three corners pass; any triangle straddling
                    // the nose's edge is dropped whole.
                    if (!on[a] || !on[b] || !on[c]) continue;
                    keep.Add(Remap(a));
                    keep.Add(Remap(b));
                    keep.Add(Remap(c));
                }
                if (keep.Count == 0) continue;
                subs.Add(keep);
                // The material is picked by submesh index; a submesh beyond the renderer's
                // material array reuses the last material, or null if there are none.
                subMaterials.Add(s < bodyMaterials.Length ? bodyMaterials[s] : bodyMaterials.LastOrDefault());
            }

            if (newVerts.Count == 0) { Warn("the nose cut came out empty."); return false; }

            /// The pivot is the centre of the cut's bounds at its back (max z); the piece
            /// is then turned 180 degrees about Y so it faces the wearer's forward.
            Bounds bounds = new Bounds(newVerts[0], Vector3.zero);
            // Bounds start at the first vertex with zero size, so encapsulating all vertices gives
            // their exact extent.
            foreach (Vector3 v in newVerts) bounds.Encapsulate(v);
            Vector3 pivot = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
            // Negating x and z is the 180-degree turn about Y: a vertex at pivot-relative (0.1,
            // 0.2, -0.3) becomes (-0.1, 0.2, 0.3), so the back sits at z 0 and the rest extends
            // toward positive z.
            for (int i = 0; i < newVerts.Count; i++)
            {
                Vector3 v = newVerts[i] - pivot;
                Vector3 n = newNormals[i];
                newVerts[i] = new Vector3(-v.x, v.y, -v.z);
                newNormals[i] = new Vector3(-n.x, n.y, -n.z);
            }

            /// A standalone Mesh, not a share of the prefab's.
            var mesh = new Mesh { name = HolderName };
            mesh.SetVertices(newVerts);
            mesh.SetNormals(newNormals);
            mesh.SetUVs(0, newUvs);
            // The submesh count must be set before SetTriangles can fill each index.
            mesh.subMeshCount = subs.Count;
            for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s);
            // Bounds are recomputed from the shifted vertices so culling matches where the piece
            // now sits.
            mesh.RecalculateBounds();

            noseMesh = mesh;
            noseMaterials = subMaterials.ToArray();
            // Only the first non-null material is sampled, over the cut's UVs; a null result makes
            // LocalTint skip hue correction.
            textureAverage = AverageTextureColor(noseMaterials.FirstOrDefault(m => m != null), newUvs);

            Jotunn.Logger.LogInfo("[Trol] Troll nose cut: " + newVerts.Count + " vertices, "
                + subs.Sum(x => x.Count) / 3 + " triangles.");
            return true;
        }

        /// <summary>
        /// Adds the weights of every influence slot that points at the bone, so a bone listed in
        /// two slots counts both.
        /// </summary>
        static float WeightOn(BoneWeight w, int bone)
        {
            float total = 0f;
            if (w.boneIndex0 == bone) total += w.weight0;
            if (w.boneIndex1 == bone) total += w.weight1;
            if (w.boneIndex2 == bone) total += w.weight2;
            if (w.boneIndex3 == bone) total += w.weight3;
            return total;
        }

        /// The _MainTex's mean colour at the cut's UVs, read from a 256px copy of the
        /// texture with bilinear filtering and wrapped UVs.
        static Color? AverageTextureColor(Material material, List<Vector2> uvs)
        {
            Texture tex = material != null && material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            if (tex == null || uvs.Count == 0) return null;

            // The texture is blitted to a 256x256 render target and read back, so the source need
            // not be readable and its size does not matter.
            var rt = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            var read = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(tex, rt);
                // ReadPixels copies from the active render target, so the target must be made
                // active first.
                RenderTexture.active = rt;
                read.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                read.Apply();

                Color sum = Color.clear;
                foreach (Vector2 uv in uvs)
                    sum += read.GetPixelBilinear(Mathf.Repeat(uv.x, 1f), Mathf.Repeat(uv.y, 1f));
                // A plain per-UV mean, alpha included; regions with more vertices weigh more.
                return sum / uvs.Count;
            }
            finally
            {
                // Runs even if sampling throws, restoring the previously active target and freeing
                // both temporaries.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(read);
            }
        }

        /// <summary>
        /// Holds messages already logged, so each distinct warning appears once.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();
        static void Warn(string text)
        {
            if (warned.Add(text)) Jotunn.Logger.LogWarning("[Trol] Troll nose: " + text);
        }

        /// ---------------- owner: publish ----------------

        static Vector3 ToVec3(Color c) { return new Vector3(c.r, c.g, c.b); }
        /// <summary>
        /// Alpha is always 1; only RGB travels on the ZDO.
        /// </summary>
        static Color ToColor(Vector3 v) { return new Color(v.x, v.y, v.z, 1f); }

        /// What the nose is coloured with, computed by whoever wears it from its own
        /// config and the texture average. Alpha is left 1.
        static Color LocalTint()
        {
            // The skin colour is TrolConfig.SkinColor, the same value TrolSkinColorPatch publishes
            // for the body.
            Color c = UseSkinColor.Value ? TrolConfig.SkinColor.Value : CustomColor.Value;
            if (HueCorrection.Value && textureAverage.HasValue)
            {
                Color av = textureAverage.Value;
                // Each channel is multiplied by luminance over the texture's own channel. For an
                // average of (0.2, 0.4, 0.6), lum is 0.363, giving multipliers of about 1.82, 0.91
                // and 0.61, which damp the blue. The 0.02 floor stops a zero channel from dividing
                // by zero.
                float lum = 0.299f * av.r + 0.587f * av.g + 0.114f * av.b;
                c = new Color(
                    c.r * lum / Mathf.Max(av.r, 0.02f),
                    c.g * lum / Mathf.Max(av.g, 0.02f),
                    c.b * lum / Mathf.Max(av.b, 0.02f), 1f);
            }
            // Scales all channels equally without clamping; at the default 0.75 white becomes
            // (0.75, 0.75, 0.75), and channels can exceed 1.
            float s = TintStrength.Value;
            return new Color(c.r * s, c.g * s, c.b * s, 1f);
        }

        /// <summary>
        /// Owner-side, once per frame; each value is written only when it differs, so an unchanged
        /// value does not rewrite the ZDO. When the nose is off or the cut fails, the colour key
        /// keeps its last value.
        /// </summary>
        public static void Publish(ZDO zdo)
        {
            bool want = Enabled.Value;
            if (zdo.GetBool(WornKey, false) != want) zdo.Set(WornKey, want);

            if (!want || !EnsureCut()) return;
            Vector3 tint = ToVec3(LocalTint());
            // The negativeInfinity default can never equal a real tint, so the first call always
            // writes it.
            if (zdo.GetVec3(ColorKey, Vector3.negativeInfinity) != tint) zdo.Set(ColorKey, tint);
        }

        /// ---------------- every machine: apply ----------------

        /// The worn nose the player carries, built once on its Head bone, with its own
        /// copies of the nose materials and the tint last written to them.
        class NoseState : MonoBehaviour
        {
            /// <summary>
            /// Null when no nose is built or the last one was destroyed; Apply then rebuilds it.
            /// </summary>
            public Transform Holder;
            public Material[] Materials;
            /// <summary>
            /// Compared against the wanted tint each frame so materials are only touched on change.
            /// </summary>
            public Color Tint;
        }

        /// <summary>
        /// Called every frame for every player from the Update postfix. A remote player with no
        /// published colour falls back to the default skin colour. A non-Trol player, or one not
        /// wearing the nose, has its nose destroyed.
        /// </summary>
        public static void Apply(Player player, bool isTrol, bool isLocal, ZDO zdo)
        {
            NoseState state = player.GetComponent<NoseState>();

            bool want = false;
            Color tint = Color.white;
            if (isTrol)
            {
                want = isLocal ? Enabled.Value : (zdo != null && zdo.GetBool(WornKey, false));
                if (want)
                {
                    // A failed cut forces want to false, so any nose already built is removed as
                    // well.
                    if (!EnsureCut()) want = false;
                    else if (isLocal) tint = LocalTint();
                    else tint = ToColor(zdo.GetVec3(ColorKey, ToVec3(TrolConfig.DefaultSkinColor)));
                }
            }

            if (!want)
            {
                // Only the nose object goes; the NoseState component stays, and a later want
                // rebuilds through Build.
                if (state != null && state.Holder != null) UnityEngine.Object.Destroy(state.Holder.gameObject);
                if (state != null) state.Holder = null;
                return;
            }

            if (state == null) state = player.gameObject.AddComponent<NoseState>();
            if (state.Holder == null) Build(player, state);
            // Build returns without a holder when the Head bone is missing or its scale is near
            // zero; the next frame tries again.
            if (state.Holder == null) return;

            /// The tint is only written to the nose's own material copies when it changes.
            if (state.Tint != tint)
            {
                state.Tint = tint;
                foreach (Material m in state.Materials)
                    if (m != null && m.HasProperty("_Color")) m.SetColor("_Color", tint);
            }
        }

        static void Build(Player player, NoseState state)
        {
            // The Head bone is found by exact name in the body model's skinned bone list.
            VisEquipment visEq = player.GetComponent<VisEquipment>();
            Transform headBone = null;
            if (visEq != null && visEq.m_bodyModel != null && visEq.m_bodyModel.bones != null)
                headBone = visEq.m_bodyModel.bones.FirstOrDefault(b => b != null && b.name == PlayerHeadBone);
            if (headBone == null) return;

            float scale = headBone.lossyScale.x;
            // Guards the division by scale just below.
            if (Mathf.Abs(scale) < 0.0001f) return;

            /// The head's forward, up and right axes in the Head bone's local space.
            Vector3 fwd, up, right;
            RigBindPose.MeasureHeadFrame(player, headBone, HolderName, out fwd, out up, out right);

            /// The visual's scale divided by the Head bone's world scale, so the worn
            /// nose follows the wearer's body scale.
            GameObject holder = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            // With a visual scale of 1.2 and a Head world scale of 0.012, bodyScale is 100; the
            // local scale becomes 0.2 × 100 = 20, which is 0.24 in world terms, or 0.2 × 1.2.
            float bodyScale = (holder != null ? holder.transform.localScale.x : 1f) / scale;

            var go = new GameObject(HolderName);
            go.transform.SetParent(headBone, false);
            // The rotation puts the mesh's +z along the measured forward and +y along up, then
            // applies Turn; after EnsureCut's flip the nose extends along +z.
            go.transform.localRotation = Quaternion.LookRotation(fwd, up) * Quaternion.Euler(Turn);
            // The offset is built from the measured axes, so it follows the head's real
            // orientation, and is scaled like the nose itself.
            go.transform.localPosition = (right * Offset.x + up * Offset.y + fwd * Offset.z) * bodyScale;
            go.transform.localScale = Vector3.one * (NoseScale * bodyScale);

            // Every worn nose shares the one cut mesh; only the materials are per player.
            go.AddComponent<MeshFilter>().sharedMesh = noseMesh;
            var mr = go.AddComponent<MeshRenderer>();

            /// Copies of the troll's materials, so tinting this nose leaves the troll's own untouched.
            if (state.Materials != null)
                foreach (Material old in state.Materials)
                    if (old != null) UnityEngine.Object.Destroy(old);
            state.Materials = noseMaterials.Select(m => m != null ? new Material(m) : null).ToArray();
            // One entry per submesh, in the order EnsureCut built them.
            mr.sharedMaterials = state.Materials;

            state.Holder = go.transform;
            // An alpha of -1 never equals a real tint, whose alpha is 1, so the next Apply always
            // writes the colour.
            state.Tint = new Color(-1, -1, -1, -1);
        }
    }

    /// <summary>
    /// Recolours a Trol player's skin, hair and beard with the colours published on
    /// its ZDO.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
    public static class TrolSkinColorPatch
    {
        /// <summary>
        /// Both keys hold RGB as a Vec3; alpha is dropped and restored to 1 by ToColor.
        /// </summary>
        public const string SkinColorKey = "RacesOfValheim_TrolSkinColor";
        public const string HairColorKey = "RacesOfValheim_TrolHairColor";

        static Vector3 ToVec3(Color c) { return new Vector3(c.r, c.g, c.b); }
        static Color ToColor(Vector3 v) { return new Color(v.x, v.y, v.z, 1f); }

        /// Owner-side: publish the current colour choices so every machine's
        /// Postfix recolours with them. The value rides the player's ZDO (see
        /// Trol_PlayerUpdate_Patch).
        public static void Publish(ZDO zdo)
        {
            Vector3 skin = ToVec3(TrolConfig.SkinColor.Value);
            Vector3 hair = ToVec3(TrolConfig.HairColor.Value);
            // The negativeInfinity default forces a write the first time; afterwards only changed
            // colours are written.
            if (zdo.GetVec3(SkinColorKey, Vector3.negativeInfinity) != skin) zdo.Set(SkinColorKey, skin);
            if (zdo.GetVec3(HairColorKey, Vector3.negativeInfinity) != hair) zdo.Set(HairColorKey, hair);
        }

        /// <summary>
        /// Runs after every UpdateColors. The race comes from the ZDO when it is valid, from custom
        /// data otherwise, else "Human"; only "Trol" is recoloured.
        /// </summary>
        public static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;

            Player player = __instance.GetComponent<Player>();
            if (player == null) return;

            string race = "Human";
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
                race = nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
            else if (player.m_customData != null && player.m_customData.TryGetValue("Race", out string rCustom))
                race = rCustom;
            if (race != "Trol") return;

            /// Colours: the values published on the player's ZDO, so every client sees
            /// the same colours. Without a valid ZDO, the local config values apply.
            Color skinColor;
            Color hairColor;
            if (nview != null && nview.IsValid())
            {
                ZDO zdo = nview.GetZDO();
                // A player that has not published yet gets the default colours, not this machine's
                // config.
                skinColor = ToColor(zdo.GetVec3(SkinColorKey, ToVec3(TrolConfig.DefaultSkinColor)));
                hairColor = ToColor(zdo.GetVec3(HairColorKey, ToVec3(TrolConfig.DefaultHairColor)));
            }
            else
            {
                skinColor = TrolConfig.SkinColor.Value;
                hairColor = TrolConfig.HairColor.Value;
            }

            // Renderer.material gives this renderer its own material instance, so the colour does
            // not spread to other players sharing the material.
            if (__instance.m_bodyModel != null && __instance.m_bodyModel.material != null)
                __instance.m_bodyModel.material.SetColor("_SkinColor", skinColor);

            // The hair and beard instances are private fields read through Traverse; both take the
            // hair colour through their _SkinColor property.
            GameObject hairObj = Traverse.Create(__instance).Field("m_hairItemInstance").GetValue<GameObject>();
            if (hairObj != null)
            {
                foreach (Renderer r in hairObj.GetComponentsInChildren<Renderer>())
                    if (r.material != null) r.material.SetColor("_SkinColor", hairColor);
            }

            GameObject beardObj = Traverse.Create(__instance).Field("m_beardItemInstance").GetValue<GameObject>();
            if (beardObj != null)
            {
                foreach (Renderer r in beardObj.GetComponentsInChildren<Renderer>())
                    if (r.material != null) r.material.SetColor("_SkinColor", hairColor);
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class Trol_VisEquipment_UpdateVisuals_Patch
    {
        /// The race from the player's ZDO, else from its custom data, else "Human".
        public static string GetPlayerRace(VisEquipment visEq)
        {
            Player p = visEq.GetComponent<Player>();
            if (p != null)
            {
                ZNetView nview = p.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                    return nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
                if (p.m_customData != null && p.m_customData.TryGetValue("Race", out string rCustom))
                    return rCustom;
            }
            return "Human";
        }

        public static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;
            if (GetPlayerRace(__instance) != "Trol") return;
        }
    }

    /// <summary>
    /// Master player Update hook for the Trol race.
    /// Centralizes the scale lerp, the published state and colours, and the worn nose,
    /// preventing multiple competing Harmony patches from overriding each other every frame.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Trol_PlayerUpdate_Patch
    {
        /// <summary>
        /// Progression state as an int; remote readers default to 1.
        /// </summary>
        public const string StateKey = "RacesOfValheim_State";
        public const string TrueFormKey = "RacesOfValheim_TrolTrueForm";

        /// <summary>
        /// States below 4 give 1.20, states 4 and 5 give 1.25, and 6 or more give 1.30.
        /// </summary>
        static float ScaleForState(int state)
        {
            if (state >= 6) return 1.30f;
            if (state >= 4) return 1.25f;
            return 1.20f;
        }

        /// <summary>
        /// Each frame it resolves the race and gets the state and true-form flag (the owner
        /// computes and writes them, others read them), applies the nose, then eases the visual's
        /// scale.
        /// </summary>
        public static void Postfix(Player __instance)
        {
            if (__instance == null) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            bool isNetView = nview != null && nview.IsValid();

            string race = "Human";
            if (isNetView) race = nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
            else if (__instance.m_customData != null && __instance.m_customData.TryGetValue("Race", out string rCustom))
                race = rCustom;

            bool isLocalPlayer = __instance == Player.m_localPlayer;
            bool trueForm = false;
            int progressionState;
            if (isLocalPlayer)
            {
                /// The local player writes its progression state and true-form flag to
                /// its ZDO every frame; remote players read them from there.
                progressionState = BossProgressionManager.GetCurrentProgressionState();
                // The status effect is looked up by the stable hash of its name.
                trueForm = __instance.GetSEMan() != null
                    && __instance.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode());
                if (isNetView)
                {
                    // These two values are written every frame without a change check, unlike the
                    // colours.
                    nview.GetZDO().Set(StateKey, progressionState);
                    nview.GetZDO().Set(TrueFormKey, trueForm);
                    if (race == "Trol")
                    {
                        /// Publish the chosen colours (only the owner has them)
                        /// so every machine's Postfix recolours with them.
                        TrolSkinColorPatch.Publish(nview.GetZDO());
                        TrolNose.Publish(nview.GetZDO());
                    }
                }
            }
            else
            {
                // A player with no ZDO, or one that has not published, counts as state 1 and is
                // sized at 1.20.
                progressionState = isNetView ? nview.GetZDO().GetInt(StateKey, 1) : 1;
                trueForm = isNetView && nview.GetZDO().GetBool(TrueFormKey, false);
            }

            // Runs before the visual check, so the nose is kept up to date even when m_visual is
            // missing.
            TrolNose.Apply(__instance, race == "Trol", isLocalPlayer, isNetView ? nview.GetZDO() : null);

            GameObject visualObj = Traverse.Create(__instance).Field("m_visual").GetValue<GameObject>();
            if (visualObj == null) return;

            if (race == "Trol")
            {
                float baseScale = ScaleForState(progressionState);
                // True form overrides the progression size; state 7 or more uses the advanced
                // scale.
                if (trueForm) baseScale = progressionState >= 7 ? TrolConfig.TrueFormScaleAdvanced.Value
                                                                  : TrolConfig.TrueFormScaleNormal.Value;

                // Only the local player is left alone during its transformation; remote players
                // keep easing.
                bool isTransforming = isLocalPlayer && TrolRace.Instance != null && TrolRace.Instance.isTransforming;

                if (!isTransforming)
                {
                    // Each frame closes deltaTime × 5 of the remaining gap: at 60 fps, going from
                    // 1.0 toward 1.2 first reaches about 1.0167. Once within 0.005, the next
                    // branch snaps to the exact target.
                    if (Mathf.Abs(visualObj.transform.localScale.x - baseScale) > 0.005f)
                    {
                        float scale = Mathf.Lerp(visualObj.transform.localScale.x, baseScale, Time.deltaTime * 5f);
                        visualObj.transform.localScale = new Vector3(scale, scale, scale);
                    }
                    else if (visualObj.transform.localScale.x != baseScale)
                    {
                        visualObj.transform.localScale = new Vector3(baseScale, baseScale, baseScale);
                    }
                }
            }
            else if (!RaceScale.ManagesOwnScale(race) && Mathf.Abs(visualObj.transform.localScale.x - 1.0f) > 0.001f)
            {
                // Other races not flagged by RaceScale.ManagesOwnScale are put back to scale 1
                // when they drift more than 0.001 from it.
                visualObj.transform.localScale = Vector3.one;
            }
        }
    }

}

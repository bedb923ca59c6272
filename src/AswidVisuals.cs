/*
 * Keeps glowing eye copies on an Aswid player's Head bone and removes them when the player is not
 * Aswid or is dead. ApplyEyes runs every LateUpdate through an EyeTicker that it adds to the
 * player itself. When no valid holder exists, it clones the eye_l/eye_r objects from a configured
 * source prefab, strips them down to mesh, renderer and particle parts, and stores each eye's
 * built pose in an EyeBase. On every call, PlaceEyes rebuilds each eye's pose from that base plus
 * config and per-race trim, and PaintEyes applies a glow colour that depends on progression. The
 * holder is rebuilt when the source model, the flat-shader setting or the female flag differs from
 * what its EyeFrame recorded.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RacesOfValheim
{
    public static class AswidVisuals
    {
        // Holder on the Head bone; its xform is the frame the eyes are placed in.
        private const string EyesName = "AswidEyes";
        /// <summary>
        /// FindHeadBone compares bone names to this exactly, so the match is case-sensitive.
        /// </summary>
        public const string PlayerHeadBoneName = "Head";

        /// <summary>
        /// The forward offset is fixed at build time, while height, separation and scale are only
        /// starting values that PlayerFace.AdjustEyes may change per face; all are in world units
        /// before the head's scale is divided out.
        /// </summary>
        private const float BaseEyeForward = 0.081f;
        private const float BaseEyeHeight = 0.181f;
        private const float BaseEyeSeparation = 0.032f;
        private const float BaseEyeScale = 0.75f;

        /// <summary>
        /// These are compared with lowercased transform names, so "Eye_L" also matches, and every
        /// matching transform anywhere in the prefab becomes an eye.
        /// </summary>
        private static readonly string[] SourceEyeNames = { "eye_l", "eye_r" };
        /// <summary>
        /// Keys are model names, or a model name plus ":eyes", so each warning is logged once per
        /// model for the life of the process.
        /// </summary>
        private static readonly HashSet<string> warnedSources = new HashSet<string>();
        private static readonly HashSet<string> loggedMaterials = new HashSet<string>();

        /// <summary>
        /// Holds the settings the holder was built with; ApplyEyes compares them with the current
        /// values on every call to decide whether to rebuild.
        /// </summary>
        private class EyeFrame : MonoBehaviour
        {
            public bool FlatShader;
            public bool Female;
            // Player's head frame, local to the Head bone.
            public Vector3 LocalForward = Vector3.forward;
            public Vector3 LocalUp = Vector3.up;
            public Vector3 LocalRight = Vector3.right;
            // Which source model produced this eye set. Compared on apply so switching the model rebuilds.
            public string SourceModel = "";
            // Materials created for this eye set; they are released with the holder.
            public readonly HashSet<Material> Owned = new HashSet<Material>();
            private void OnDestroy()
            {
                foreach (Material m in Owned) if (m) Destroy(m);
                Owned.Clear();
            }
        }

        /// <summary>
        /// The pose an eye was built with; PlaceEyes starts from it on every frame, so config
        /// offsets are applied fresh each time and never add up.
        /// </summary>
        private class EyeBase : MonoBehaviour
        {
            public Vector3 Position;
            public Quaternion Rotation = Quaternion.identity;
            public Vector3 Scale = Vector3.one;
        }

        /// <summary>
        /// Re-runs ApplyEyes every frame, so changes to config, progression or death show without
        /// any other trigger, and it removes itself once its Player is gone.
        /// </summary>
        public class EyeTicker : MonoBehaviour
        {
            private Player m_player;
            private void Awake() => m_player = GetComponent<Player>();
            private void LateUpdate()
            {
                if (!m_player) { Destroy(this); return; }
                ApplyEyes(m_player);
            }
        }

        /// <summary>
        /// The race string in the network ZDO wins when the net view is valid, with "Human" as its
        /// default; otherwise the "Race" entry in m_customData decides.
        /// </summary>
        private static bool IsAswidPlayer(Player player)
        {
            if (player == null) return false;
            ZNetView nv = player.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) return nv.GetZDO().GetString("RacesOfValheim_Race", "Human") == "Aswid";
            return player.m_customData != null
                && player.m_customData.TryGetValue("Race", out string raceName)
                && raceName == "Aswid";
        }

        /// <summary>
        /// Only the x component is read, so with non-uniform scale the eye offsets follow the x
        /// factor alone.
        /// </summary>
        private static float GetPlayerScale(Player player) => player.transform.localScale.x;

        /// <summary>
        /// Order per call: find the head, remove everything for non-Aswid or dead players, make
        /// sure a ticker exists, drop a stale holder, rebuild when allowed, then place and paint.
        /// </summary>
        public static void ApplyEyes(Player player)
        {
            if (player == null) return;
            Transform headBone = FindHeadBone(player);
            if (!headBone) return;
            // Only a direct child of the head bone with this exact name counts.
            Transform holder = headBone.Find(EyesName);

            if (!IsAswidPlayer(player) || player.IsDead()) {
                // Destroy takes effect at the end of the frame, so renaming first stops Find and
                // the stray sweep from picking up the dying holder in the same frame.
                if (holder) { holder.name = "AswidEyes_Removed"; Object.Destroy(holder.gameObject); }
                EyeTicker old = player.GetComponent<EyeTicker>();
                if (old) Object.Destroy(old);
                return;
            }
            if (!player.GetComponent<EyeTicker>()) player.gameObject.AddComponent<EyeTicker>();

            if (holder != null) {
                EyeFrame frame = holder.GetComponent<EyeFrame>();
                // A holder with no EyeFrame, or one built for another model, shader mode or face,
                // is thrown away so it can be rebuilt.
                if (frame == null || frame.SourceModel != AswidConfig.EyeSourceModel.Value
                    || frame.FlatShader != AswidConfig.EyeFlatColorShader.Value
                    || frame.Female != PlayerFace.IsFemale(player)) {
                    holder.name = "AswidEyes_Removed"; Object.Destroy(holder.gameObject); holder = null;
                }
            }
            if (holder == null) {
                // No building while the head is posed or carried by something else.
                if (player.IsAttached() || player.IsAttachedToShip() || player.InAttack() || player.IsSleeping()) return;
                holder = BuildEyes(player, headBone);
            }
            // BuildEyes returns null when the source has no eyes or the head scale is zero; the
            // next LateUpdate tries again.
            if (holder == null) return;

            PlaceEyes(player, headBone, holder);
            PaintEyes(holder, GetEyeColor(player));
        }

        /// <summary>
        /// Searches the skinned body model's bone list rather than the transform tree and returns
        /// the first bone named Head, or null when the VisEquipment, its model or its bones are
        /// absent.
        /// </summary>
        private static Transform FindHeadBone(Player player)
        {
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (vis == null || vis.m_bodyModel == null || vis.m_bodyModel.bones == null) return null;
            foreach (Transform b in vis.m_bodyModel.bones)
                if (b != null && b.name == PlayerHeadBoneName) return b;
            return null;
        }

        /// <summary>
        /// The synced ZDO value is used when available, so remote players show their own stage;
        /// otherwise the local progression manager is asked.
        /// </summary>
        private static int GetProgressionState(Player player)
        {
            ZNetView nv = player != null ? player.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid()) return nv.GetZDO().GetInt("RacesOfValheim_AswidState", 0);
            return BossProgressionManager.GetCurrentProgressionState();
        }

        // Early and final colours and strengths are config; the final ones apply from EyeFinalStage on.
        private static Color GetEyeColor(Player player)
        {
            // For example, with EyeFinalStage 3 and state 2 the early colour and strength are
            // used. A colour (1, 0.2, 0) with strength 2 gives (2, 0.4, 0, 1): channels may exceed
            // 1, and alpha is always 1.
            bool finalStage = GetProgressionState(player) >= AswidConfig.EyeFinalStage.Value;
            float strength = finalStage ? AswidConfig.EyeGlowStrength.Value : AswidConfig.EarlyEyeGlowStrength.Value;
            Color baseColor = finalStage
                ? new Color(AswidConfig.EyeColorRed.Value, AswidConfig.EyeColorGreen.Value, AswidConfig.EyeColorBlue.Value)
                : new Color(AswidConfig.EarlyEyeColorRed.Value, AswidConfig.EarlyEyeColorGreen.Value, AswidConfig.EarlyEyeColorBlue.Value);
            return new Color(baseColor.r * strength, baseColor.g * strength, baseColor.b * strength, 1f);
        }

        private static void PlaceEyes(Player player, Transform headBone, Transform holder)
        {
            // Offsets are divided by the head's world scale so that config values read as world
            // units times the player scale. For example, a head lossyScale of 100 with player
            // scale 1 gives playerScale 0.01, so a forward offset of 0.02 becomes 0.0002 local
            // units, which is 0.02 in the world. A near-zero scale leaves the eyes untouched
            // instead of dividing by it.
            float headScale = headBone.lossyScale.x;
            if (Mathf.Abs(headScale) < 0.0001f) return;
            float scaleFactor = 1f / headScale;
            EyeFrame frame = holder.GetComponent<EyeFrame>();
            if (frame == null) return;
            float playerScale = GetPlayerScale(player) * scaleFactor;
            for (int i = 0; i < holder.childCount; i++) {
                Transform child = holder.GetChild(i);
                EyeBase eb = child.GetComponent<EyeBase>();
                if (eb == null) continue;
                // Left eyes are built with a negative offset along LocalRight, so this gives -1
                // for left and +1 for right.
                float sideSign = Mathf.Sign(Vector3.Dot(eb.Position, frame.LocalRight));
                if (sideSign == 0f) sideSign = i == 0 ? -1f : 1f;
                // Per-race, per-side eye trim.
                RaceEyeTuning.Eye trim = RaceEyeTuning.For("Aswid", player, sideSign);
                // With no trim, the additive terms fall back to 0 and the size factor falls back
                // to 1.
                float forward = AswidConfig.EyeForwardOffset.Value + (trim?.Forward ?? 0f);
                float height = AswidConfig.EyeHeightOffset.Value + (trim?.Height ?? 0f);
                float separation = AswidConfig.EyeSeparationOffset.Value + (trim?.Separation ?? 0f);
                float size = AswidConfig.EyeSizeMultiplier.Value * (trim?.Size ?? 1f);
                Vector3 headDelta = frame.LocalForward * (forward * playerScale)
                                    + frame.LocalUp * (height * playerScale);
                // The Y angle is mirrored per side, so Y=10 turns the right eye by +10 and the
                // left eye by -10, and the turns stay symmetric.
                Quaternion lookRotation = Quaternion.Euler(
                    AswidConfig.EyeRotationX.Value,
                    AswidConfig.EyeRotationY.Value * sideSign,
                    AswidConfig.EyeRotationZ.Value
                );
                Quaternion trimRotation = Quaternion.identity;
                // Wrapping the trim in the base rotation and its inverse makes the trim angles act
                // about the axes of the eye's built orientation rather than the head bone's axes.
                if (trim != null)
                    trimRotation = eb.Rotation * Quaternion.Euler(trim.RotX, trim.RotY * sideSign, trim.RotZ * sideSign)
                        * Quaternion.Inverse(eb.Rotation);
                // Separation pushes each eye outward along LocalRight on its own side, on top of
                // the built position.
                child.localPosition = eb.Position + headDelta
                    + frame.LocalRight * (sideSign * separation * playerScale);
                child.localRotation = trimRotation * lookRotation * eb.Rotation;
                child.localScale = eb.Scale * size;
            }
        }

        /// <summary>
        /// Writes the same glow into every colour property a material may have, and turns the
        /// particle objects on or off to match the smoke setting.
        /// </summary>
        private static void PaintEyes(Transform holder, Color glow)
        {
            bool smoke = AswidConfig.EyeSmoke.Value;
            EyeFrame frame = holder.GetComponent<EyeFrame>();

            // Tint every renderer under the holder; writing all glow properties (no-op where absent)
            // reaches whatever shader the eye meshes use.
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.material; // per-renderer instance, not the shared sharedMaterial
                if (m == null) continue;
                if (frame != null) frame.Owned.Add(m);
                if (m.HasProperty("_Color")) m.SetColor("_Color", glow);
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", glow);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", glow);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", glow);
            }

            foreach (ParticleSystem ps in holder.GetComponentsInChildren<ParticleSystem>(true))
            {
                // When smoke is off, the particle objects are deactivated and their colour is left
                // as it is.
                if (ps.gameObject.activeSelf != smoke) ps.gameObject.SetActive(smoke);
                if (!smoke) continue;
                ParticleSystem.MainModule main = ps.main;
                // startColor affects only particles emitted after this point.
                main.startColor = new ParticleSystem.MinMaxGradient(glow);
            }
        }

        /// <summary>
        /// RigBindPose writes the three head axes straight into the frame's fields through out
        /// parameters.
        /// </summary>
        private static void MeasureFrame(Player player, Transform headBone, EyeFrame frame)
        {
            RigBindPose.MeasureHeadFrame(player, headBone, "Aswid", out frame.LocalForward, out frame.LocalUp, out frame.LocalRight);
        }

        private static Transform BuildEyes(Player player, Transform headBone)
        {
            // So the model can be swapped on the fly without a restart, by changing it here.
            string modelName = AswidConfig.EyeSourceModel.Value;

            List<Transform> sourceEyes = FindSourceEyes(modelName);
            // Nothing is built without source eyes or with a zero head scale; the missing-source
            // warning is logged only once.
            if (sourceEyes.Count == 0) return null;
            if (Mathf.Abs(headBone.lossyScale.x) < 0.0001f) return null;

            // The eyes belong on the HEAD. Anything left behind elsewhere is removed.
            SweepStrayHolders(player, headBone);

            // The holder gets an identity local transform, so its space equals the head bone's
            // local space and the measured head axes apply directly inside it.
            GameObject holder = new GameObject(EyesName);
            holder.transform.SetParent(headBone, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            EyeFrame frame = holder.AddComponent<EyeFrame>();
            // The frame must be measured before the offsets below, because they are expressed
            // along its axes.
            MeasureFrame(player, headBone, frame);
            frame.SourceModel = modelName;
            frame.FlatShader = AswidConfig.EyeFlatColorShader.Value;
            frame.Female = PlayerFace.IsFemale(player);

            float baseHeight = BaseEyeHeight;
            float baseSeparation = BaseEyeSeparation;
            float baseScale = BaseEyeScale;
            PlayerFace.AdjustEyes(player, ref baseHeight, ref baseSeparation, ref baseScale);
            // Turns each eye so that its forward and up match the head's measured forward and up.
            Quaternion bindDelta = Quaternion.LookRotation(frame.LocalForward, frame.LocalUp);

            foreach (Transform src in sourceEyes)
            {
                GameObject e = Object.Instantiate(src.gameObject, holder.transform);
                e.name = src.name;

                // "eye_l" gives -1 (left) and "eye_r" gives +1.
                float sideSign = e.name.ToLowerInvariant().Contains("_l") ? -1f : 1f; // "_l" leaf = left eye.
                // For example, with a head lossyScale of 100, BaseEyeForward 0.081 becomes 0.00081
                // local units, which is back to 0.081 in world space.
                float inverseHeadScale = 1f / headBone.lossyScale.x;
                Vector3 offset = frame.LocalForward * (BaseEyeForward * inverseHeadScale)
                                 + frame.LocalUp * (baseHeight * inverseHeadScale)
                                 + frame.LocalRight * (sideSign * baseSeparation * inverseHeadScale);
                Quaternion rotation = bindDelta;
                // The clone ends up with baseScale times the source's world scale; for example,
                // 0.75 makes it three quarters of the source size.
                Vector3 scale = src.lossyScale * (inverseHeadScale * baseScale);
                EyeBase eb = e.AddComponent<EyeBase>();
                eb.Position = offset;
                eb.Rotation = rotation;
                eb.Scale = scale;
                e.transform.localPosition = offset;
                e.transform.localRotation = rotation;
                e.transform.localScale = scale;

                // Strips scripts, colliders and any other components from the clone; EyeBase is
                // kept because it was just added.
                foreach (Component c in e.GetComponentsInChildren<Component>(true))
                {
                    if (c is Transform || c is MeshRenderer || c is MeshFilter || c is ParticleSystem
                        || c is ParticleSystemRenderer || c is EyeBase) continue;
                    Object.Destroy(c);
                }

                foreach (Renderer rr in e.GetComponentsInChildren<Renderer>(true))
                {
                    rr.enabled = true;
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    rr.receiveShadows = false;
                    // In flat mode, each renderer gets a fresh material with the first shader
                    // found; when none is found, the cloned material stays.
                    if (AswidConfig.EyeFlatColorShader.Value)
                    {
                        Shader shader = ResolveGlowShader();
                        if (shader != null) { Material flat = new Material(shader); rr.material = flat; frame.Owned.Add(flat); }
                    }
                }

                e.SetActive(true);
            }

            // Runs before any PaintEyes, so the logged materials are still the ones cloned from
            // the source.
            LogMaterialsOnce(modelName, holder.transform);
            Jotunn.Logger.LogInfo($"[Aswid] Eyes built on bone '{headBone.name}' (parent '{(headBone.parent != null ? headBone.parent.name : "-")}') "
                + $"at world y={headBone.position.y:F2}, lossyScale={headBone.lossyScale.x:F1}, "
                + $"localUp={frame.LocalUp}, localForward={frame.LocalForward}.");
            return holder.transform;
        }

        // Removes every holder this code ever built that isn't parented on the Head bone.
        private static void SweepStrayHolders(Player player, Transform keepParent)
        {
            // Runs before the new holder exists, and only exact-name matches count, so renamed
            // holders that are already dying are skipped.
            if (player == null) return;
            foreach (Transform t in player.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.name != EyesName || t.parent == keepParent) continue;
                Jotunn.Logger.LogInfo($"[Aswid] Removing a stray eye holder parented to '{(t.parent != null ? t.parent.name : "-")}'.");
                t.name = "AswidEyes_Removed";
                Object.Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// The source prefab is looked up by name in Jotunn's prefab cache; an empty result means
        /// no eyes are built.
        /// </summary>
        private static List<Transform> FindSourceEyes(string modelName)
        {
            List<Transform> sourceEyes = new List<Transform>();
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(modelName);
            if (prefab == null)
            {
                if (warnedSources.Add(modelName))
                    Jotunn.Logger.LogWarning($"[Aswid] Eye source prefab '{modelName}' not found - the eyes stay dark. Check the model name in Configuration Manager.");
                return sourceEyes;
            }

            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name.ToLower();
                foreach (string expected in SourceEyeNames)
                    if (name == expected) { sourceEyes.Add(t); break; }
            }

            // The separate ":eyes" key lets the missing-objects warning be logged once, apart from
            // the missing-prefab warning.
            if (sourceEyes.Count == 0 && warnedSources.Add(modelName + ":eyes"))
                Jotunn.Logger.LogWarning($"[Aswid] '{modelName}' carries no " + string.Join("/", SourceEyeNames) + " objects - the eyes stay dark.");
            return sourceEyes;
        }

        /// <summary>
        /// Tries the names in order and keeps the first shader found. The resolved flag is set
        /// before the search, so a failed search is not repeated and later calls return null.
        /// </summary>
        private static Shader ResolveGlowShader()
        {
            if (glowShaderResolved) return cachedGlowShader;
            glowShaderResolved = true;

            string[] names = { "Unlit/Color", "Standard", "Particles/Standard Unlit", "Sprites/Default", "UI/Default" };
            foreach (string name in names)
            {
                Shader s = Shader.Find(name);
                if (s != null)
                {
                    Jotunn.Logger.LogInfo($"[Aswid] Eye glow shader resolved to '{name}'.");
                    cachedGlowShader = s;
                    return cachedGlowShader;
                }
            }

            Jotunn.Logger.LogWarning($"[Aswid] No glow shader resolved ({string.Join(", ", names)}); eyes stay unlit.");
            return null;
        }
        private static bool glowShaderResolved;
        private static Shader cachedGlowShader;

        // Logged once per source, naming the shader and colour properties each eye material responds to.
        private static void LogMaterialsOnce(string modelName, Transform holder)
        {
            // Reads sharedMaterial so that logging does not create material instances.
            if (!loggedMaterials.Add(modelName)) return;

            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m == null) continue;

                List<string> colourProps = new List<string>();
                foreach (string prop in new string[] { "_Color", "_TintColor", "_BaseColor", "_EmissionColor" })
                    if (m.HasProperty(prop)) colourProps.Add(prop);

                Jotunn.Logger.LogInfo($"[Aswid] Eye '{r.name}' from '{modelName}': "
                    + $"material '{m.name}' shader '{(m.shader != null ? m.shader.name : "none")}' "
                    + $"colour properties: {(colourProps.Count > 0 ? string.Join(", ", colourProps.ToArray()) : "none")}");
            }
        }
    }

}

/*
 * Builds and maintains glowing eyes on a player's head bone. ApplyEyes is the hub. It finds the
 * head bone and, when the player is not Aswid or is dead, removes the eyes and the per-player
 * EyeTicker. Otherwise it adds the ticker so that LateUpdate calls ApplyEyes every frame, rebuilds
 * eyes whose recorded source model or shader choice no longer match config, then places and tints
 * them. BuildEyes copies the eye_l/eye_r objects of a cached prefab under a holder named by
 * EyesName. It records each copy's base pose in EyeBase, and the measured head axes and owned
 * materials in EyeFrame; PlaceEyes and PaintEyes read these on every later call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Glowing eyes for Aswid players. Each eye is a copy of a source prefab's
    /// eye_l / eye_r object, built as a child of the player's head bone and kept
    /// in place and tinted every frame; the eyes are removed on death or when
    /// the player is no longer Aswid.
    /// </summary>
    public static class AswidVisuals
    {
        /// <summary>
        /// Name of the holder object. ApplyEyes finds existing eyes by this exact child name under
        /// the head bone, and SweepStrayHolders searches for it anywhere under the player.
        /// </summary>
        private const string EyesName = "AswidEyes";
        public const string PlayerHeadBoneName = "Head";
        /// <summary>
        /// Base eye position in world units: forward, up, and half the sideways spread. BuildEyes
        /// divides each by the head bone's lossy scale to express it in bone-local units.
        /// </summary>
        private const float BaseEyeForward = 0.081f;
        private const float BaseEyeHeight = 0.181f;
        private const float BaseEyeSeparation = 0.032f;
        /// <summary>
        /// Compared after lower-casing against exact child names of the source prefab; a name
        /// containing "_l" is placed on the negative LocalRight side.
        /// </summary>
        private static readonly string[] SourceEyeNames = { "eye_l", "eye_r" };
        /// <summary>
        /// Keys already warned about (the model name, or the model name plus ":eyes"), so each
        /// missing-source warning is logged once per model name.
        /// </summary>
        private static readonly HashSet<string> warnedSources = new();
        /// <summary>
        /// Model names whose eye materials LogMaterialsOnce has already listed.
        /// </summary>
        private static readonly HashSet<string> loggedMaterials = new();

        /// <summary>
        /// Sits on the holder and records the head-bone-local axes measured at build time, the
        /// source model and flat-shader choice the eyes were built with, and the materials the
        /// holder owns.
        /// </summary>
        private class EyeFrame : MonoBehaviour
        {
            public bool FlatShader;
            public Vector3 LocalForward = Vector3.forward;
            public Vector3 LocalUp = Vector3.up;
            public Vector3 LocalRight = Vector3.right;
            public string SourceModel = "";
            public readonly List<Material> Materials = new();

            /// <summary>
            /// Materials collected in BuildEyes are destroyed together with the holder; instanced
            /// or newly created materials are not destroyed along with their renderer.
            /// </summary>
            private void OnDestroy()
            {
                foreach (Material material in Materials)
                {
                    if (material != null) Destroy(material);
                }
            }
        }

        /// <summary>
        /// Sits on each eye copy. PlaceEyes starts from these values every frame, so config offsets
        /// are added to a fixed base rather than piling up.
        /// </summary>
        private class EyeBase : MonoBehaviour
        {
            /// <summary>Part placement and base scale before the shared size multiplier.</summary>
            public Vector3 Position;
            public Quaternion Rotation = Quaternion.identity;
            public Vector3 Scale = Vector3.one;
        }

        /// <summary>Re-applies the eyes every frame; attached once per player.</summary>
        public class EyeTicker : MonoBehaviour
        {
            private Player m_player;

            private void Awake()
            {
                m_player = GetComponent<Player>();
            }

            /// <summary>
            /// LateUpdate runs after the frame's Update calls and animation. The component removes
            /// itself once its Player is gone.
            /// </summary>
            private void LateUpdate()
            {
                if (m_player == null)
                {
                    Destroy(this);
                    return;
                }

                AswidVisuals.ApplyEyes(m_player);
            }
        }

        /// <summary>
        /// Meant to be called repeatedly. It returns quietly without a head bone, and when building
        /// is not possible yet, the next call retries.
        /// </summary>
        public static void ApplyEyes(Player player)
        {
            if (player == null) return;
            Transform headBone = FindHeadBone(player);
            if (headBone == null) return;

            Transform existing = headBone.Find(EyesName);
            if (!IsAswidPlayer(player) || player.IsDead())
            {
                if (existing != null)
                {
                    // Destroy is deferred to the end of the frame, so the holder is renamed first;
                    // otherwise Find(EyesName) could return it again within the same frame.
                    existing.name = "AswidEyes_Removed";
                    UnityEngine.Object.Destroy(existing.gameObject);
                }

                // Removing the ticker stops the per-frame calls, so eyes return only if ApplyEyes
                // is called again from outside the ticker.
                EyeTicker ticker = player.GetComponent<EyeTicker>();
                if (ticker != null) UnityEngine.Object.Destroy(ticker);
                return;
            }

            // From here on the ticker keeps ApplyEyes running every LateUpdate; the GetComponent
            // check keeps it to one ticker per player.
            if (player.GetComponent<EyeTicker>() == null)
            {
                player.gameObject.AddComponent<EyeTicker>();
            }

            // Eyes built from a different source model or with a different
            // material choice are rebuilt rather than trusted.
            if (existing != null)
            {
                EyeFrame built = existing.GetComponent<EyeFrame>();
                if (built == null || built.SourceModel != AswidConfig.EyeSourceModel.Value
                    || built.FlatShader != AswidConfig.EyeFlatColorShader.Value)
                {
                    // Renamed for the same deferred-destroy reason as above, so the build below
                    // does not find the old holder.
                    existing.name = "AswidEyes_Removed";
                    UnityEngine.Object.Destroy(existing.gameObject);
                    existing = null;
                }
            }

            // New eyes are only built while the player is free to move.
            if (existing == null)
            {
                if (player.IsAttached() || player.IsAttachedToShip() || player.InAttack() || player.IsSleeping())
                    return;

                existing = BuildEyes(player, headBone);
            }

            // BuildEyes returns null when no source eyes exist or the bone scale is near zero; the
            // ticker then simply retries next frame.
            if (existing == null)
                return;

            // Placement and colour are reapplied on every call, so config changes to offsets,
            // rotation, size, colour or smoke take effect without a rebuild.
            PlaceEyes(player, headBone, existing);
            PaintEyes(existing, GetEyeColor(player));
        }

        /// <summary>
        /// Removes eye holders left parented to anything but the chosen head bone.
        /// </summary>
        private static void SweepStrayHolders(Player player, Transform keepParent)
        {
            if (player == null) return;
            // The search includes inactive objects and the player's own transform. Only holders
            // whose parent is not keepParent are removed.
            foreach (Transform child in player.GetComponentsInChildren<Transform>(true))
            {
                if (child == null || child.name != EyesName || child.parent == keepParent) continue;
                Jotunn.Logger.LogInfo("[Aswid] Removing a stray eye holder parented to '" + (child.parent != null ? child.parent.name : "-") + "'.");
                child.name = "AswidEyes_Removed";
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        private static Transform FindHeadBone(Player player)
        {
            // The head is looked up by exact name among the body model's bones. Null comes back
            // when the rig is not ready, which turns ApplyEyes into a no-op.
            VisEquipment visEquipment = player.GetComponent<VisEquipment>();
            if (visEquipment == null || visEquipment.m_bodyModel == null || visEquipment.m_bodyModel.bones == null)
                return null;
            foreach (Transform bone in visEquipment.m_bodyModel.bones)
            {
                if (bone != null && bone.name == PlayerHeadBoneName)
                    return bone;
            }
            return null;
        }

        private static float GetPlayerScale(Player player)
        {
            // A uniform player scale makes x, y and z agree; x stands for the lot.
            return player.transform.localScale.x;
        }

        private static int GetProgressionState(Player player)
        {
            // Prefers the networked value on the player's ZDO, which is 0 when unset.
            // BossProgressionManager is consulted only when there is no valid ZNetView.
            ZNetView netView = player != null ? player.GetComponent<ZNetView>() : null;
            if (netView != null && netView.IsValid())
            {
                return netView.GetZDO().GetInt("RacesOfValheim_AswidState", 0);
            }

            return BossProgressionManager.GetCurrentProgressionState();
        }

        private static Color GetEyeColor(Player player)
        {
            // Stages at or above EyeFinalStage use the final colour and glow; earlier stages use
            // the early ones. Each channel is multiplied by glow, so a base of (1, 0.5, 0) with
            // glow 2 gives (2, 1, 0, 1). Values above 1 are kept, and alpha is fixed at 1.
            bool ultimateForm = GetProgressionState(player) >= AswidConfig.EyeFinalStage.Value;
            float glow = ultimateForm ? AswidConfig.EyeGlowStrength.Value : AswidConfig.EarlyEyeGlowStrength.Value;
            Color baseColor = ultimateForm
                ? new Color(AswidConfig.EyeColorRed.Value, AswidConfig.EyeColorGreen.Value, AswidConfig.EyeColorBlue.Value)
                : new Color(AswidConfig.EarlyEyeColorRed.Value, AswidConfig.EarlyEyeColorGreen.Value, AswidConfig.EarlyEyeColorBlue.Value);
            return new Color(baseColor.r * glow, baseColor.g * glow, baseColor.b * glow, 1f);
        }

        private static void PlaceEyes(Player player, Transform headBone, Transform holder)
        {
            // The bone's lossy scale is taken from x alone. A near-zero scale would make
            // 1/boneScale blow up, so placement is skipped.
            float boneScale = headBone.lossyScale.x;
            if (Mathf.Abs(boneScale) < 0.0001f) return;

            float inv = 1f / boneScale;
            EyeFrame frame = holder.GetComponent<EyeFrame>();
            if (frame == null) return;
            float playerScale = GetPlayerScale(player);
            // Converts world-sized config offsets into bone-local units. With player scale 1 and
            // bone scale 0.01, totalScale is 100, so an offset of 0.01 becomes 1 local unit, which
            // is 0.01 in world space.
            float totalScale = playerScale * inv;
            Vector3 offset = frame.LocalForward * (AswidConfig.EyeForwardOffset.Value * totalScale)
                           + frame.LocalUp * (AswidConfig.EyeHeightOffset.Value * totalScale);

            for (int i = 0; i < holder.childCount; i++)
            {
                Transform child = holder.GetChild(i);
                EyeBase eyeBase = child.GetComponent<EyeBase>();
                if (eyeBase == null) continue;

                // The side an eye sits on follows its base placement; without one the
                // first eye takes the negative side.
                float side = Mathf.Sign(Vector3.Dot(eyeBase.Position, frame.LocalRight));
                if (side == 0f) side = i == 0 ? -1f : 1f;
                // The Y rotation is mirrored by side so both eyes turn symmetrically, while X and
                // Z are shared.
                Quaternion roll = Quaternion.Euler(
                    AswidConfig.EyeRotationX.Value,
                    AswidConfig.EyeRotationY.Value * side,
                    AswidConfig.EyeRotationZ.Value);

                // Recomputed from EyeBase on each call, so repeated frames do not accumulate
                // offsets; the separation offset pushes each eye further along its own side.
                child.localPosition = eyeBase.Position
                                      + offset
                                      + frame.LocalRight * (side * AswidConfig.EyeSeparationOffset.Value * totalScale);
                child.localRotation = roll * eyeBase.Rotation;

                // The size multiplier scales only the stored base scale; totalScale does not enter
                // here.
                child.localScale = eyeBase.Scale * AswidConfig.EyeSizeMultiplier.Value;
            }
        }

        private static void PaintEyes(Transform holder, Color glow)
        {
            bool showSmoke = AswidConfig.EyeSmoke.Value;
            // Every colour property the shader exposes gets the same glow colour.
            // renderer.material is the renderer's own instance, so other users of the source
            // material are not tinted.
            foreach (Renderer renderer in holder.GetComponentsInChildren<Renderer>(true))
            {
                Material material = renderer.material;
                if (material == null) continue;
                if (material.HasProperty("_Color")) material.SetColor("_Color", glow);
                if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", glow);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", glow);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", glow);
            }

            // Particle objects are enabled or disabled to match EyeSmoke, changed only when their
            // state differs, and recoloured only while shown.
            foreach (ParticleSystem ps in holder.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.gameObject.activeSelf != showSmoke) ps.gameObject.SetActive(showSmoke);
                if (showSmoke)
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(glow);
                }
            }
        }

        private static void MeasureFrame(Player player, Transform headBone, EyeFrame frame)
        {
            RigBindPose.MeasureHeadFrame(player, headBone, "Aswid", out frame.LocalForward, out frame.LocalUp, out frame.LocalRight);
        }

        /// <returns>The new holder, or null while nothing can be built yet.</returns>
        private static Transform BuildEyes(Player player, Transform headBone)
        {
            string modelName = AswidConfig.EyeSourceModel.Value;
            List<Transform> sources = FindSourceEyes(modelName);
            if (sources.Count == 0)
                return null;

            // Same near-zero guard as in PlaceEyes. It is checked before the holder is created, so
            // a failure leaves nothing behind.
            float boneScale = headBone.lossyScale.x;
            if (Mathf.Abs(boneScale) < 0.0001f) return null;

            // Stray holders on other parents go first.
            SweepStrayHolders(player, headBone);

            GameObject holder = new GameObject(EyesName);
            // Parented with worldPositionStays false and reset to identity, so the holder's space
            // equals the head bone's space and the EyeFrame axes apply directly.
            holder.transform.SetParent(headBone, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            EyeFrame frame = holder.AddComponent<EyeFrame>();
            // The axes come from RigBindPose.MeasureHeadFrame. SourceModel and FlatShader are
            // recorded so that ApplyEyes can detect a config change and rebuild.
            MeasureFrame(player, headBone, frame);
            frame.SourceModel = modelName;
            frame.FlatShader = AswidConfig.EyeFlatColorShader.Value;

            // Both eyes get this rotation, facing along the measured head forward with the
            // measured up.
            Quaternion forwardRotation = Quaternion.LookRotation(frame.LocalForward, frame.LocalUp);

            // One part per source eye, copied from the model's own asset.
            foreach (Transform source in sources)
            {
                GameObject part = UnityEngine.Object.Instantiate(source.gameObject, holder.transform);
                part.name = source.name;

                // eye_l gets -1 and eye_r gets +1; PlaceEyes later derives the side from the sign
                // of Position along LocalRight.
                float signTowardCharacterLeft = source.name.ToLowerInvariant().Contains("_l") ? -1f : 1f;

                float invBoneScale = 1f / headBone.lossyScale.x;
                // With a bone scale of 0.01, the base values 0.081, 0.181 and 0.032 become 8.1,
                // 18.1 and ±3.2 bone-local units, which are the same world distances.
                Vector3 position = frame.LocalForward * (BaseEyeForward * invBoneScale)
                                 + frame.LocalUp * (BaseEyeHeight * invBoneScale)
                                 + frame.LocalRight * (signTowardCharacterLeft * BaseEyeSeparation * invBoneScale);
                Quaternion rotation = forwardRotation;

                // The source part's world scale, re-expressed in the head bone's space.
                Vector3 size = source.lossyScale * invBoneScale;

                // The same values go to EyeBase and to the transform. EyeBase survives the strip
                // below because it is in the keep list.
                EyeBase eyeBase = part.AddComponent<EyeBase>();
                eyeBase.Position = position;
                eyeBase.Rotation = rotation;
                eyeBase.Scale = size;

                part.transform.localPosition = position;
                part.transform.localRotation = rotation;
                part.transform.localScale = size;

                // Strip every behaviour the source carried, keeping transforms,
                // meshes, particles and our own EyeBase.
                foreach (Component component in part.GetComponentsInChildren<Component>(true))
                {
                    if (component is Transform || component is MeshRenderer || component is MeshFilter
                        || component is ParticleSystem || component is ParticleSystemRenderer || component is EyeBase)
                        continue;

                    UnityEngine.Object.Destroy(component);
                }

                // The eyes cast and receive no shadows.
                foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true))
                {
                    // Forced on, so a renderer that is disabled in the source still draws.
                    renderer.enabled = true;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;

                    // Flat-shade option: a fresh material per renderer on the glow shader.
                    if (AswidConfig.EyeFlatColorShader.Value)
                    {
                        Shader flat = ResolveGlowShader();
                        if (flat != null) renderer.material = new Material(flat);
                    }

                    // Each renderer's material, instanced or new, is handed to EyeFrame, which
                    // destroys it with the holder.
                    frame.Materials.Add(renderer.material);
                }

                // The copy is activated even if the source object was inactive in the prefab.
                part.SetActive(true);
            }

            LogMaterialsOnce(modelName, holder.transform);
            Jotunn.Logger.LogInfo("[Aswid] Eyes built on bone '" + headBone.name + "' (parent '"
                + (headBone.parent != null ? headBone.parent.name : "-") + "') "
                + $"at world y={headBone.position.y:F2}, lossyScale={headBone.lossyScale.x:F1}, "
                + $"localUp={frame.LocalUp}, localForward={frame.LocalForward}.");
            return holder.transform;
        }

        private static List<Transform> FindSourceEyes(string modelName)
        {
            List<Transform> sources = new();
            // Looks the prefab up by name in Jotunn's prefab cache. On a miss an empty list comes
            // back, never null.
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(modelName);
            if (source == null)
            {
                if (warnedSources.Add(modelName))
                    Jotunn.Logger.LogWarning("[Aswid] Eye source prefab '" + modelName
                        + "' not found - the eyes stay dark. Check the model name in Configuration Manager.");

                return sources;
            }

            foreach (Transform child in source.GetComponentsInChildren<Transform>(true))
            {
                // Lower-cased, then compared exactly: "Eye_L" matches and "eye_left" does not.
                // Every match in the hierarchy is kept, so duplicate names produce extra eyes.
                string cname = child.name.ToLower();
                foreach (string wanted in SourceEyeNames)
                {
                    if (cname == wanted)
                    {
                        sources.Add(child);
                        break;
                    }
                }
            }

            // The ":eyes" suffix keeps this warning separate from the missing-prefab warning for
            // the same name.
            if (sources.Count == 0 && warnedSources.Add(modelName + ":eyes"))
                Jotunn.Logger.LogWarning("[Aswid] '" + modelName + "' carries no " + string.Join("/", SourceEyeNames)
                    + " objects - the eyes stay dark.");

            return sources;
        }

        private static void LogMaterialsOnce(string modelName, Transform holder)
        {
            // HashSet.Add returns false for a name already logged, so each model's materials are
            // listed only once.
            if (!loggedMaterials.Add(modelName))
                return;

            foreach (Renderer renderer in holder.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterial is read, so logging creates no material instance.
                Material material = renderer.sharedMaterial;
                if (material == null) continue;
                List<string> colourProps = new();
                foreach (string prop in new[] { "_Color", "_TintColor", "_BaseColor", "_EmissionColor" })
                {
                    if (material.HasProperty(prop)) colourProps.Add(prop);
                }

                Jotunn.Logger.LogInfo("[Aswid] Eye '" + renderer.name + "' from '" + modelName + "': material '"
                    + material.name + "' shader '" + (material.shader != null ? material.shader.name : "none")
                    + "' colour properties: " + (colourProps.Count > 0 ? string.Join(", ", colourProps.ToArray()) : "none"));
            }
        }

        /// <summary>
        /// Cache for ResolveGlowShader. A separate flag is needed because a null result is cached
        /// as well.
        /// </summary>
        private static Shader cachedGlowShader;
        private static bool glowShaderResolved;

        private static Shader ResolveGlowShader()
        {
            // Resolved once and cached.
            if (glowShaderResolved)
            {
                return cachedGlowShader;
            }

            // Set before the search, so a failed search is not repeated and its warning appears
            // only once.
            glowShaderResolved = true;

            // Tried in order, and the first shader that Shader.Find returns is used.
            string[] candidates = { "Unlit/Color", "Standard", "Particles/Standard Unlit", "Sprites/Default", "UI/Default" };
            foreach (string name in candidates)
            {
                Shader shader = Shader.Find(name);
                if (shader != null)
                {
                    Jotunn.Logger.LogInfo("[Aswid] Eye glow shader resolved to '" + name + "'.");
                    cachedGlowShader = shader;
                    return cachedGlowShader;
                }
            }

            Jotunn.Logger.LogWarning("[Aswid] No glow shader resolved (" + string.Join(", ", candidates) + "); eyes stay unlit.");
            return null;
        }

        private static bool IsAswidPlayer(Player player)
        {
            if (player == null)
            {
                return false;
            }

            // The networked race string on the ZDO wins and defaults to "Human". The m_customData
            // "Race" entry is consulted only when there is no valid ZNetView.
            ZNetView netView = player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                return netView.GetZDO().GetString("RacesOfValheim_Race", "Human") == "Aswid";
            }

            return player.m_customData != null
                && player.m_customData.TryGetValue("Race", out string race)
                && race == "Aswid";
        }
    }
}

/*
 * Gives players of the Dvergar race a dwarf look: it shrinks their visual model, hangs a hood
 * taken from the 'Dverger' prefab's model on the head bone while hiding any equipped helmet, and
 * adds two glowing sphere eyes. Skin and eye colours come from a star tier, which is worked out
 * from boss progression state and picks one of the 'Dverger' prefab's level setups. ApplyScale,
 * ApplyHood and ApplyEyes can be called again and again: each builds a missing object, updates one
 * it finds under the head bone by name, or removes it for anyone who is not a living Dvergar. The
 * hood source, the glow shader and the star setups are each looked up once and cached behind a
 * flag, so a failed lookup is not retried.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public static class DvergarVisuals
    {
        /// <summary>
        /// Object name of the hood under the head bone. EnsureHood looks it up to avoid a second
        /// copy, and RemoveHood looks it up to destroy the hood.
        /// </summary>
        private const string HoodName = "DvergarHood";
        /// <summary>
        /// visualResolved is set on the first lookup even when that lookup fails, so cachedVisual
        /// then stays null and later calls skip the search.
        /// </summary>
        private static GameObject cachedVisual;
        private static bool visualResolved;

        // Skin colour follows the player's boss progression state, cached from the
        // 'Dverger' prefab's LevelEffects setups.
        private static LevelEffects.LevelSetup[] cachedStarSetups;
        /// <summary>
        /// Set on the first resolve whether or not setups were found, so a missing prefab is only
        /// searched for and logged once.
        /// </summary>
        private static bool starSetupsResolved;

        /// <summary>
        /// The player's race: the synced ZDO value, then the local custom data, else "Human".
        /// </summary>
        public static string GetPlayerRace(Player player)
        {
            // A null player counts as Human.
            if (player == null) return "Human";

            ZNetView view = player.GetComponent<ZNetView>();
            // With a valid network view the ZDO value always wins, defaulting to "Human", so
            // custom data is only read when the view is missing or not yet valid.
            if (view != null && view.IsValid())
                return view.GetZDO().GetString("RacesOfValheim_Race", "Human");

            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out string race))
                return race;

            return "Human";
        }

        public static bool IsDvergarPlayer(Player player)
        {
            // Exact, case-sensitive match, so no other spelling of the race counts.
            return GetPlayerRace(player) == "Dvergar";
        }

        /// <summary>
        /// Star tier by progression state: 0 below 4, 1 from 4, 2 from 8.
        /// </summary>
        public static int GetStarTier(int state)
        {
            // The higher threshold is checked first, so a state that meets both gets tier 2. With
            // thresholds 4 and 8, state 9 gives 2, state 5 gives 1 and state 3 gives 0.
            if (state >= DvergarConfig.TwoStarState) return 2;
            if (state >= DvergarConfig.OneStarState) return 1;
            return 0;
        }

        /// <summary>
        /// The Dvergar skin tint for the player's current progression state. Tier 1 shifts the
        /// base skin colour by the matching star setup's HSV deltas; tier 2 uses
        /// DvergarConfig.TwoStarSkinColor.
        /// </summary>
        public static Color GetSkinColor(Player player)
        {
            int tier = GetStarTier(GetProgressionState(player));
            // Tier 2 ignores the level setups and uses a fixed configured colour.
            if (tier >= 2) return DvergarConfig.TwoStarSkinColor;

            LevelEffects.LevelSetup setup = GetStarSetup(tier);
            if (setup == null) return DvergarConfig.SkinColor;      // tier 0, or setups unavailable

            // Tier 1 maps to the first setup (index 0), whose hue, saturation and value deltas are
            // added to the base skin colour.
            return ShiftHsv(DvergarConfig.SkinColor, setup.m_hue, setup.m_saturation, setup.m_value);
        }

        /// <summary>
        /// The player's boss progression state: the value stored on the player's ZDO, falling
        /// back to the local computation (BossProgressionManager) while that is not set.
        /// </summary>
        private static int GetProgressionState(Player player)
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                // A stored 0 is treated as unset, so the local computation is used whenever the
                // ZDO holds 0 or nothing.
                int ownState = view.GetZDO().GetInt("RacesOfValheim_DvergarState", 0);
                if (ownState > 0) return ownState;
            }
            return BossProgressionManager.GetCurrentProgressionState();
        }

        public static void ApplyEyes(Player player)
        {
            if (player == null) return;

            // Without a head bone nothing happens, including removal of eyes that already exist.
            Transform headBone = FindHeadBone(player);
            if (headBone == null) return;

            Transform existing = headBone.Find(EyesName);

            // Dead players and non-Dvergar players lose their eyes, and the method stops there.
            if (!IsDvergarPlayer(player) || player.IsDead())
            {
                if (existing != null)
                {
                    existing.name = "DvergarEyes_Removed";      // free the name so a late re-apply rebuilds cleanly
                    Object.Destroy(existing.gameObject);
                }
                return;
            }

            if (existing == null)
            {
                // Building waits while the player is attached, on a ship, attacking or sleeping,
                // and a later call tries again. An existing holder is still placed and recoloured
                // in those states.
                if (player.IsAttached() || player.IsAttachedToShip() || player.InAttack() || player.IsSleeping()) return;
                existing = BuildEyes(player, headBone);
            }

            // BuildEyes returns null when no glow shader is found.
            if (existing == null) return;

            // Placement and colour are redone on every call, so changes to config, model scale or
            // progression tier show without rebuilding.
            PlaceEyes(player, headBone, existing);

            Color eyeColor = GetEyeColor(player);
            foreach (Renderer renderer in existing.GetComponentsInChildren<Renderer>(includeInactive: true))
            {
                // Reading Renderer.material gives this renderer its own material instance, so the
                // colour change touches only these eyes.
                Material material = renderer.material;
                if (material == null) continue;
                material.color = eyeColor;
                // Emission gets the same colour, but only on shaders that expose it.
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", eyeColor);
            }
        }

        private static Transform FindHeadBone(Player player)
        {
            VisEquipment visual = player.GetComponent<VisEquipment>();
            // Prefers the body model's bones, searched by name with the loose matching of
            // FindBoneByName. It falls back to the Animator's humanoid head, which is null for
            // rigs that are not humanoid.
            if (visual != null && visual.m_bodyModel != null && visual.m_bodyModel.bones != null)
            {
                Transform head = FindBoneByName(visual.m_bodyModel.bones, "Head");
                if (head != null) return head;
            }

            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator == null) return null;

            return animator.GetBoneTransform(HumanBodyBones.Head);
        }

        /// <summary>
        /// Uniform scale of the player's visual model, read from the non-public m_visual field.
        /// </summary>
        private static float GetVisualScale(Player player)
        {
            GameObject visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            // Only the x axis is read, so the scale is taken as uniform. Without a visual the
            // scale is 1.
            return visual != null ? visual.transform.localScale.x : 1f;
        }

        /// <summary>
        /// The eye colour: the star setup's emissive colour when it sets one, otherwise the
        /// configured base eye colour, scaled by the configured glow strength.
        /// </summary>
        private static Color GetEyeColor(Player player)
        {
            LevelEffects.LevelSetup setup = GetStarSetup(GetStarTier(GetProgressionState(player)));
            Color color = setup != null && setup.m_setEmissiveColor ? setup.m_emissiveColor : DvergarConfig.BaseEyeColor;
            float strength = DvergarConfig.EyeGlowStrength;
            // RGB is multiplied and alpha kept. For example, colour (1, 0.5, 0, 1) with strength 2
            // gives (2, 1, 0, 1).
            return new Color(color.r * strength, color.g * strength, color.b * strength, color.a);
        }

        private static void PlaceEyes(Player player, Transform headBone, Transform holder)
        {
            float lossyHeadScale = headBone.lossyScale.x;
            // Guards the division below against a head bone scaled to (almost) zero. Only the x
            // axis is checked.
            if (Mathf.Abs(lossyHeadScale) < 0.0001f) return;

            // Offsets are given in head-bone local space, so undo the bone's own scale.
            float invHeadScale = 1f / lossyHeadScale;
            EyeFrame frame = holder.GetComponent<EyeFrame>();
            // A holder without an EyeFrame is left where it is.
            if (frame == null) return;

            Vector3 forward = frame.LocalForward;
            Vector3 up = frame.LocalUp;
            Vector3 right = frame.LocalRight;

            // The configured offsets are scaled along with the visual model.
            float modelScale = GetVisualScale(player);

            // Example: EyeForward 0.1, EyeHeight 0.05, model scale 0.8 and a head lossy scale of
            // 0.01 (inverse 100) give 8 local units along forward and 4 along up.
            Vector3 centerOffset = (forward * (DvergarConfig.EyeForward * modelScale * invHeadScale))
                                 + (up     * (DvergarConfig.EyeHeight   * modelScale * invHeadScale));
            float eyeSizeLocal = DvergarConfig.EyeSize * modelScale * invHeadScale;

            // Child 0 = left (-right), child 1 = right (+right).
            for (int i = 0; i < holder.childCount; i++)
            {
                Transform eye = holder.GetChild(i);
                // Any child after index 1 is put on the right side, and only child 0 gets the
                // left-eye size multiplier.
                float side = i == 0 ? -1f : 1f;
                float sideSize = i == 0 ? eyeSizeLocal * DvergarConfig.LeftEyeSizeMultiplier : eyeSizeLocal;

                // Separation is scaled in the same way as the centre offset, so the eye spacing
                // keeps the same world size at any head-bone scale.
                eye.localPosition = centerOffset + (right * (side * DvergarConfig.EyeSeparation * modelScale * invHeadScale));
                eye.localScale    = Vector3.one * sideSize;
            }
        }

        private static Transform BuildEyes(Player player, Transform headBone)
        {
            Shader shader = ResolveGlowShader();
            // With no shader no holder is made. The null shader is cached, so later calls will not
            // build eyes either.
            if (shader == null) return null;

            // Named EyesName so ApplyEyes finds it again. The identity local transform puts the
            // EyeFrame axes in head-bone space.
            GameObject holder = new GameObject(EyesName);
            holder.transform.SetParent(headBone, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            EyeFrame frame = holder.AddComponent<EyeFrame>();
            // Overwrites the frame's default unit axes with the measured head directions.
            RigBindPose.MeasureHeadFrame(player, headBone, "Dvergar", out frame.LocalForward, out frame.LocalUp, out frame.LocalRight);

            for (int i = 0; i < 2; i++)
            {
                GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Eye0 and Eye1 are added in this order, and PlaceEyes reads the child order as
                // left, then right.
                eye.name = "Eye" + i;

                Collider[] colliders = eye.GetComponents<Collider>();
                for (int c = 0; c < colliders.Length; c++) Object.Destroy(colliders[c]);   // no hit-box child

                eye.transform.SetParent(holder.transform, false);
                eye.transform.localPosition = Vector3.zero;
                eye.transform.localRotation = Quaternion.identity;
                eye.transform.localScale = Vector3.zero;       // PlaceEyes() sets the size

                Renderer renderer = eye.GetComponent<Renderer>();
                // Each eye gets its own material from the resolved shader, and ApplyEyes colours
                // it afterwards.
                renderer.material = new Material(shader);
                // Shadow casting and receiving are switched off, so the eyes neither cast nor show
                // shadows.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            return holder.transform;
        }

        /// <summary>
        /// Cached glow shader, and a flag that records that the search was done even if it found
        /// nothing.
        /// </summary>
        private static Shader cachedGlowShader;
        private static bool glowShaderResolved;

        /// <summary>
        /// The first shader of the candidate list that exists, resolved once.
        /// </summary>
        private static Shader ResolveGlowShader()
        {
            if (glowShaderResolved) return cachedGlowShader;
            // The flag is set before the search, so a failed search is not repeated.
            glowShaderResolved = true;

            // Candidates are tried in order, and the first one Shader.Find returns is used.
            string[] candidates = { "Unlit/Color", "Standard", "Particles/Standard Unlit", "Sprites/Default", "UI/Default" };
            foreach (string name in candidates)
            {
                Shader shader = Shader.Find(name);
                if (shader == null) continue;

                Jotunn.Logger.LogInfo("[Dvergar] Eye glow shader resolved to '" + name + "'.");
                cachedGlowShader = shader;
                return cachedGlowShader;
            }

            Jotunn.Logger.LogWarning("[Dvergar] No glow shader resolved (" + string.Join(", ", candidates) + "); eyes stay unlit.");
            return null;
        }

        /// <summary>
        /// The 'Dverger' level setup for a star tier (tier 1 = first setup), clamped to the
        /// last available setup; none for tier 0.
        /// </summary>
        private static LevelEffects.LevelSetup GetStarSetup(int tier)
        {
            // Tier 0 has no setup, so callers use the base colours.
            if (tier <= 0) return null;

            LevelEffects.LevelSetup[] setups = ResolveStarSetups();
            if (setups == null || setups.Length == 0) return null;

            // Example: tier 2 with three setups uses index 1, and tier 2 with only one setup
            // clamps to index 0.
            int index = Mathf.Min(tier - 1, setups.Length - 1);
            return setups[index];
        }

        private static LevelEffects.LevelSetup[] ResolveStarSetups()
        {
            if (starSetupsResolved) return cachedStarSetups;
            starSetupsResolved = true;

            GameObject dverger = PrefabManager.Cache.GetPrefab<GameObject>("Dverger");
            // includeInactive also finds the component on disabled children.
            LevelEffects levelEffects = dverger != null ? dverger.GetComponentInChildren<LevelEffects>(includeInactive: true) : null;

            if (levelEffects == null || levelEffects.m_levelSetups == null || levelEffects.m_levelSetups.Count == 0)
            {
                Jotunn.Logger.LogWarning("[Dvergar] No LevelEffects setups on 'Dverger'; star colouring stays at the base tint.");
                return null;
            }

            // The setups are copied into an array, and this array is what gets cached.
            cachedStarSetups = levelEffects.m_levelSetups.ToArray();

            // Log the actual setup values and the skin colour each one produces.
            for (int i = 0; i < cachedStarSetups.Length; i++)
            {
                LevelEffects.LevelSetup setup = cachedStarSetups[i];
                // Logs each setup's deltas and emissive colour together with the skin colour
                // ShiftHsv would produce from it.
                Jotunn.Logger.LogInfo(string.Format("[Dvergar] Star {0}: hue={1:F3} saturation={2:F3} ", i + 1, setup.m_hue, setup.m_saturation) +
                    string.Format("value={0:F3} emissive={1} ", setup.m_value,
                        setup.m_setEmissiveColor ? setup.m_emissiveColor.ToString() : "none") +
                    string.Format("-> skin {0}", ShiftHsv(DvergarConfig.SkinColor, setup.m_hue, setup.m_saturation, setup.m_value)));
            }

            return cachedStarSetups;
        }

        /// <summary>
        /// Shifts a colour in HSV space: hue wraps, saturation is clamped to [0.25, 1] and
        /// value to [0.2, 0.85]; alpha is kept.
        /// </summary>
        private static Color ShiftHsv(Color color, float hue, float saturation, float value)
        {
            Color.RGBToHSV(color, out float h, out float s, out float v);
            // Example: hue 0.95 plus 0.1 wraps to 0.05. Saturation 0.3 minus 0.1 gives 0.2, which
            // is clamped to 0.25.
            h = Mathf.Repeat(h + hue, 1f);
            s = Mathf.Clamp(s + saturation, 0.25f, 1f);
            v = Mathf.Clamp(v + value, 0.2f, 0.85f);

            Color result = Color.HSVToRGB(h, s, v);
            // HSVToRGB yields an opaque colour, so the input alpha is put back.
            result.a = color.a;
            return result;
        }

        /// <summary>
        /// Shrinks a Dvergar's visual model to DvergarConfig.VisualScale, and restores a model
        /// left at that scale to normal for anyone else.
        /// </summary>
        public static void ApplyScale(Player player, bool isDvergar)
        {
            if (player == null) return;

            // m_visual is not public and is read through Harmony's Traverse.
            GameObject visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            if (visual == null) return;

            if (isDvergar)
            {
                float target = DvergarConfig.VisualScale;
                // Compares only x within 0.001 and writes only on a mismatch, so repeated calls
                // leave the transform alone.
                if (Mathf.Abs(visual.transform.localScale.x - target) > 0.001f)
                    visual.transform.localScale = new Vector3(target, target, target);
            }
            else if (Mathf.Abs(visual.transform.localScale.x - DvergarConfig.VisualScale) < 0.001f)
            {
                // Only a model left at exactly the Dvergar scale is reset to 1. Any other scale is
                // left untouched.
                visual.transform.localScale = Vector3.one;
            }
        }

        public static void ApplyHood(Player player)
        {
            VisEquipment visEq = player != null ? player.GetComponent<VisEquipment>() : null;
            if (visEq == null) return;

            // Hood and helmet hiding are kept only while the player is a living Dvergar. Otherwise
            // the hood is removed and the helmet restored.
            if (IsDvergarPlayer(player) && !player.IsDead())
            {
                EnsureHood(visEq);
                HideEquippedHelmet(visEq);
            }
            else
            {
                RemoveHood(visEq);
            }
        }

        private static void HideEquippedHelmet(VisEquipment visEq)
        {
            Traverse visEqT = Traverse.Create(visEq);
            GameObject helmetInstance = visEqT.Field<GameObject>("m_helmetItemInstance").Value;
            if (helmetInstance != null && helmetInstance.transform.localScale != Vector3.zero)
                helmetInstance.transform.localScale = Vector3.zero;
        }

        private static void EnsureHood(VisEquipment visEq)
        {
            if (visEq.m_bodyModel == null || visEq.m_bodyModel.bones == null) return;

            Transform headBone = FindBoneByName(visEq.m_bodyModel.bones, "Head");
            if (headBone == null) return;

            Transform existing = headBone.Find(HoodName);
            // A hood is already present, so nothing is rebuilt and its offsets are not refreshed.
            if (existing != null) return;

            GameObject dvergerVisual = ResolveDvergerVisual();
            if (dvergerVisual == null) return;

            bool wasActive = dvergerVisual.activeSelf;
            // The source is disabled during Instantiate so the copy starts inactive and its
            // scripts don't start before StripComponents removes them. The source's own active
            // state is then put back.
            dvergerVisual.SetActive(false);
            GameObject inst = Object.Instantiate(dvergerVisual, headBone, false);
            dvergerVisual.SetActive(wasActive);

            inst.name = HoodName;
            StripComponents(inst);
            // The copy is only activated after its components are stripped.
            inst.SetActive(true);

            Transform hat1 = FindChildByName(inst.transform, "hat1");
            Transform root = FindChildByName(inst.transform, "Root");
            if (hat1 == null)
            {
                Jotunn.Logger.LogWarning("[Dvergar] No 'hat1' bone in the instantiated dvergr; hood dropped.");
                Object.Destroy(inst);
                return;
            }

            // hat1 is moved directly under the instance, keeping its world pose, so that scaling
            // Root to zero hides the rest of the dvergr model but not the hat.
            hat1.SetParent(inst.transform, worldPositionStays: true);
            if (root != null) root.localScale = Vector3.zero;

            // Rotation and scale are set first, because the alignment below uses hat1's position
            // after they apply. The world shift then puts hat1 on the head bone, and the
            // configured offset is added in head-bone space.
            inst.transform.localRotation = Quaternion.Euler(DvergarConfig.HoodOffsetRotation);
            inst.transform.localScale = Vector3.one * DvergarConfig.HoodExtraScale;
            inst.transform.position += headBone.position - hat1.position;
            inst.transform.localPosition += DvergarConfig.HoodOffsetPosition;

            SkinnedMeshRenderer[] renderers = inst.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var r in renderers)
                r.updateWhenOffscreen = true;

            ApplyDitherShader(inst);
        }

        private static void StripComponents(GameObject obj)
        {
            MonoBehaviour[] behaviours = obj.GetComponentsInChildren<MonoBehaviour>(true);
            // DestroyImmediate removes everything now, before EnsureHood activates the copy,
            // rather than at the end of the frame.
            foreach (var b in behaviours)
                Object.DestroyImmediate(b);

            Animator[] animators = obj.GetComponentsInChildren<Animator>(true);
            foreach (var a in animators)
                Object.DestroyImmediate(a);

            LODGroup[] lods = obj.GetComponentsInChildren<LODGroup>(true);
            foreach (var l in lods)
                Object.DestroyImmediate(l);

            Rigidbody[] rigidbodies = obj.GetComponentsInChildren<Rigidbody>(true);
            foreach (var r in rigidbodies)
                Object.DestroyImmediate(r);

            Collider[] colliders = obj.GetComponentsInChildren<Collider>(true);
            foreach (var c in colliders)
                Object.DestroyImmediate(c);
        }

        private static void ApplyDitherShader(GameObject obj)
        {
            Shader creatureShader = Shader.Find("Custom/Creature");
            // If the shader is missing, the hood keeps its original materials.
            if (creatureShader == null) return;
            Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r.material != null)
                    r.material.shader = creatureShader;
            }
        }

        private static GameObject ResolveDvergerVisual()
        {
            // The result is cached after the first call, including a null from a failed lookup.
            if (visualResolved) return cachedVisual;

            visualResolved = true;

            GameObject dvergerPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Dverger");
            if (dvergerPrefab == null)
            {
                Jotunn.Logger.LogWarning("[Dvergar] Prefab 'Dverger' not found; no hood.");
                return null;
            }

            // Use the prefab's 'Visual' model child.
            Transform visualTransform = dvergerPrefab.transform.Find("Visual");
            if (visualTransform == null)
            {
                // Fall back to the first SkinnedMeshRenderer's own parent if the
                // child container is named differently.
                SkinnedMeshRenderer smr = dvergerPrefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
                // The renderer's parent becomes the hood source instead.
                visualTransform = smr != null ? smr.transform.parent : null;
            }

            if (visualTransform == null)
            {
                Jotunn.Logger.LogWarning("[Dvergar] 'Dverger' has no 'Visual' child and no renderer; no hood.");
                return null;
            }

            Jotunn.Logger.LogInfo("[Dvergar] Hood source resolved to 'Dverger/" + visualTransform.name + "'.");
            // This is the prefab's own child. EnsureHood only instantiates copies of it and
            // restores its active state afterwards.
            cachedVisual = visualTransform.gameObject;
            return cachedVisual;
        }

        private static void RemoveHood(VisEquipment visEq)
        {
            // Without bones the hood can't be found, so nothing is removed or restored.
            if (visEq.m_bodyModel == null || visEq.m_bodyModel.bones == null) return;

            Transform headBone = FindBoneByName(visEq.m_bodyModel.bones, "Head");
            Transform existing = headBone != null ? headBone.Find(HoodName) : null;
            if (existing == null) return;

            // Rename first so a re-apply in the same frame doesn't find the dying hood.
            existing.name = "DvergarHood_Removed";
            Object.Destroy(existing.gameObject);

            Traverse visEqT = Traverse.Create(visEq);
            // Only a helmet at exactly zero scale, as HideEquippedHelmet leaves it, is set back to
            // one.
            GameObject helmetInstance = visEqT.Field<GameObject>("m_helmetItemInstance").Value;
            if (helmetInstance != null && helmetInstance.transform.localScale == Vector3.zero)
                helmetInstance.transform.localScale = Vector3.one;
        }

        private static Transform FindBoneByName(Transform[] bones, string targetBoneName)
        {
            if (bones == null || string.IsNullOrEmpty(targetBoneName)) return null;

            // The first pass looks for an exact, case-sensitive match.
            foreach (Transform bone in bones)
            {
                if (bone != null && bone.name == targetBoneName)
                    return bone;
            }

            string lower = targetBoneName.ToLower();
            foreach (Transform bone in bones)
            {
                if (bone == null) continue;

                string boneLower = bone.name.ToLower();
                // The fallback is case-insensitive and matches a substring in either direction,
                // and the first bone in array order wins. For example, "Head" matches
                // "HeadTop_End", and a bone named "ead" also matches.
                if (boneLower == lower || boneLower.Contains(lower) || lower.Contains(boneLower))
                    return bone;
            }

            return null;
        }

        private static Transform FindChildByName(Transform root, string name)
        {
            if (root == null) return null;
            // Depth-first search with an exact, case-sensitive name match, and the root itself
            // counts.
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildByName(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// The eye holder's head frame, measured by RigBindPose.MeasureHeadFrame when the holder is built.
        /// </summary>
        private class EyeFrame : MonoBehaviour
        {
            /// <summary>
            /// These default unit axes hold until BuildEyes fills them in with the measured head
            /// frame.
            /// </summary>
            public Vector3 LocalForward = Vector3.forward;

            public Vector3 LocalUp = Vector3.up;

            public Vector3 LocalRight = Vector3.right;
        }

        private const string EyesName = "DvergarEyes";
    }
}

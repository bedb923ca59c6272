using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // The Sverm's look, kept off the model itself.
    public static class SvermVisuals
    {
        private const string EyesName = "SvermEyes";
        private const string ClawsName = "SvermClaw";
        private const string SpinesName = "SvermSpines";

        // The eye frame: eyes sit either side of the "Head" bone, in front of
        // and above it, along the frame measured for the head.
        private const float EyeSeparation = 0.032f;   // from the midline to each eye
        private const float EyeForward = 0.081f;      // out in front of the head centre
        private const float EyeHeight = 0.181f;       // up from the head centre
        private const float EyeSize = 0.062f;         // on-screen size (the sphere mesh is 1.0 wide, so this is the eyeball's diameter)

        // Size factor for the left eye relative to the right.
        private const float LeftEyeSizeMultiplier = 1.0f;
        private const string HeadBoneName = "Head";
        private const string RightHandBoneName = "RightHand";
        private const string LeftHandBoneName = "LeftHand";

        private static UnityEngine.Shader cachedGlowShader;
        private static bool glowShaderResolved;
        private static bool warnedMissingSpineBone;

        // The glide motes: FireFlies borrowed off its prefab, latched to the
        // player's visual and lit only mid-fall.
        private const string MotesName = "SvermGlideMotes";

        public static string GetPlayerRace(Player player)
        {
            if (player == null)
            {
                return "Human";
            }

            ZNetView view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                string synced = view.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(synced))
                {
                    return synced;
                }
            }

            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out string race))
            {
                return race;
            }

            return "Human";
        }

        public static bool IsSvermPlayer(Player player)
        {
            return GetPlayerRace(player) == "Sverm";
        }

        // The stage the mesh shows.  Others read it off the wire; the local
        // player uses the current progression state.
        public static int GetRenderState(Player player)
        {
            if (player != null && player != Player.m_localPlayer)
            {
                ZNetView view = player.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    int sent = view.GetZDO().GetInt("RacesOfValheim_SvermState", 0);
                    if (sent > 0)
                    {
                        return Mathf.Clamp(sent, 1, 8);
                    }
                }
            }

            return BossProgressionManager.GetCurrentProgressionState();
        }

        // The skin tint for the Sverm.
        public static Color GetSkinColor(Player player)
        {
            return SvermConfig.SkinColor;
        }

        // Scale the player's Visual to the Sverm's stage, or back for anyone else.
        //
        // The scale goes on the player's Visual, never on the mesh GameObjects or
        // the SkinnedMeshRenderers.
        public static void ApplyScale(Player player, bool isSverm)
        {
            if (player == null)
            {
                return;
            }

            GameObject visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            if (visual == null)
            {
                return;
            }

            float target = isSverm
                ? SvermProgression.GetRules(GetRenderState(player)).BodyScale
                : 1f;

            if (!isSverm)
            {
                // Only hand back a scale this mod put on.
                SvermScaleMark mark = visual.GetComponent<SvermScaleMark>();
                if (mark == null)
                {
                    return;
                }

                UnityEngine.Object.Destroy(mark);
                target = 1f;
            }
            else if (visual.GetComponent<SvermScaleMark>() == null)
            {
                visual.AddComponent<SvermScaleMark>();
            }

            if (Mathf.Abs(visual.transform.localScale.x - target) > 0.001f)
            {
                visual.transform.localScale = new Vector3(target, target, target);
            }
        }

        // The eyes: two glowing spheres held under the Head bone.
        public static void ApplyEyes(Player player)
        {
            if (player == null)
            {
                return;
            }

            // No bone: the eyes have nothing to sit on.
            Transform headBone = FindBone(player, HeadBoneName);
            if (headBone == null)
            {
                return;
            }

            Transform existing = headBone.Find(EyesName);

            if (!IsSvermPlayer(player) || player.IsDead())
            {
                if (existing != null)
                {
                    existing.name = EyesName + "_Removed";
                    UnityEngine.Object.Destroy(existing.gameObject);
                }

                return;
            }

            // Created only while the player is not attached, attacking or sleeping.
            if (existing == null)
            {
                if (player.IsAttached() || player.IsAttachedToShip() || player.InAttack() || player.IsSleeping())
                {
                    return;
                }

                existing = BuildEyes(player, headBone);
                if (existing == null)
                {
                    return;
                }
            }

            PlaceEyes(player, headBone, existing);

            Color glow = SvermConfig.EyeColor * SvermConfig.EyeGlowStrength;
            Renderer[] renderers = existing.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer rend in renderers)
            {
                Material mat = rend.material;
                if (mat == null)
                {
                    continue;
                }

                mat.color = glow;
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", glow);
                    mat.EnableKeyword("_EMISSION");
                }
            }
        }

        // The head frame the eyes are placed along, measured when they are built.
        private class EyeFrame : MonoBehaviour
        {
            public Vector3 LocalForward = Vector3.forward;
            public Vector3 LocalUp = Vector3.up;
            public Vector3 LocalRight = Vector3.right;
        }

        private static void PlaceEyes(Player player, Transform headBone, Transform holder)
        {
            float headScale = headBone.lossyScale.x;
            if (Mathf.Abs(headScale) < 0.0001f)
            {
                return;
            }

            float counter = 1f / headScale;

            SvermVisuals.EyeFrame frame = holder.GetComponent<SvermVisuals.EyeFrame>();
            if (frame == null)
            {
                return;
            }

            // Offsets scale with the body and are converted back through the
            // head bone's lossy scale, so the eyes keep their footprint.
            GameObject visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            float bodyScale = visual != null ? visual.transform.localScale.x : 1f;
            Vector3 localTail = frame.LocalForward * (EyeForward * bodyScale * counter)
                              + frame.LocalUp * (EyeHeight * bodyScale * counter);
            float localSize = EyeSize * bodyScale * counter;

            for (int i = 0; i < holder.childCount; i++)
            {
                Transform eye = holder.GetChild(i);
                float side = i == 0 ? -1f : 1f;
                float size = i == 0 ? localSize * LeftEyeSizeMultiplier : localSize;

                eye.localPosition = localTail + frame.LocalRight * (side * EyeSeparation * bodyScale * counter);
                eye.localScale = Vector3.one * size;
            }
        }

        // The holder and its two eyeballs, parented to the Head bone itself.
        private static Transform BuildEyes(Player player, Transform headBone)
        {
            Shader glow = ResolveGlowShader();
            if (glow == null)
            {
                return null;
            }

            GameObject holder = new GameObject(EyesName);
            holder.transform.SetParent(headBone, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            SvermVisuals.EyeFrame frame = holder.AddComponent<SvermVisuals.EyeFrame>();
            RigBindPose.MeasureHeadFrame(player, headBone, "Sverm", out frame.LocalForward, out frame.LocalUp, out frame.LocalRight);

            for (int socket = 0; socket < 2; socket++)
            {
                GameObject eyeball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                eyeball.name = "Eye" + socket;

                Collider[] hitTests = eyeball.GetComponents<Collider>();
                for (int i = 0; i < hitTests.Length; i++)
                {
                    Object.Destroy(hitTests[i]);
                }

                eyeball.transform.SetParent(holder.transform, false);
                eyeball.transform.localPosition = Vector3.zero;
                eyeball.transform.localRotation = Quaternion.identity;
                eyeball.transform.localScale = Vector3.zero;

                Renderer rend = eyeball.GetComponent<Renderer>();
                rend.material = new Material(glow);
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }

            return holder.transform;
        }

        // The first shader found from the candidate list, resolved once.
        private static Shader ResolveGlowShader()
        {
            if (glowShaderResolved)
            {
                return cachedGlowShader;
            }

            glowShaderResolved = true;

            string[] candidates =
            {
                "Custom/Creature",
                "Unlit/Color",
                "Standard",
                "Particles/Standard Unlit",
                "Sprites/Default",
                "UI/Default"
            };

            foreach (string name in candidates)
            {
                Shader shader = Shader.Find(name);
                if (shader != null)
                {
                    Jotunn.Logger.LogInfo($"[Sverm] Eye glow shader resolved to '{name}'.");
                    cachedGlowShader = shader;
                    return cachedGlowShader;
                }
            }

            Jotunn.Logger.LogWarning($"[Sverm] No glow shader resolved ({string.Join(", ", candidates)}); eyes stay unlit.");
            return null;
        }

        // Claws are no longer built; this only clears claws left on the hand
        // bones by an earlier version.
        public static void ApplyClaws(Player player)
        {
            if (player == null)
            {
                return;
            }

            RemoveLegacyClaw(player, RightHandBoneName);
            RemoveLegacyClaw(player, LeftHandBoneName);
        }

        // A leftover claw child is renamed and destroyed.
        private static void RemoveLegacyClaw(Player player, string boneName)
        {
            Transform bone = FindBone(player, boneName);
            Transform existing = bone != null ? bone.Find(ClawsName) : null;

            if (existing == null)
            {
                return;
            }

            existing.name = ClawsName + "_Removed";
            UnityEngine.Object.Destroy(existing.gameObject);
        }

        // The dorsal spines, borrowed off the "UndeadBjornRibcage" prefab and
        // attached to the configured back bone.
        public static void ApplySpines(Player player)
        {
            if (player == null)
            {
                return;
            }

            // No bone: the crest has nowhere to sit.  Said once a session.
            Transform bone = FindBone(player, SvermConfigManagement.Bone);
            if (bone == null)
            {
                WarnMissingSpineBone(player);
                return;
            }

            int state = GetRenderState(player);
            float desired = 0f;
            if (SvermConfigManagement.Spines && IsSvermPlayer(player) && !player.IsDead() && SvermProgression.GetRules(state).SpineSize > 0f)
            {
                desired = state >= SvermConfig.FullWingspanState
                    ? SvermConfigManagement.SizeFull
                    : SvermConfigManagement.SizeSmall;
            }

            Transform existing = bone.Find(SpinesName);

            if (desired <= 0f)
            {
                if (existing != null)
                {
                    existing.name = SpinesName + "_Removed";
                    UnityEngine.Object.Destroy(existing.gameObject);
                }

                return;
            }

            Quaternion spineRotation = SvermConfigManagement.SpineRotation();

            // The offsets are the config's, read live, so a change moves the
            // spine with no restart.
            float offsetY = -desired / 2f + SvermConfigManagement.SpineOffset;

            // The tag stamped the last time this was built: any mismatch with
            // the current config rebuilds.
            SvermVisuals.SvermSpineTag tag = existing != null ? existing.GetComponent<SvermVisuals.SvermSpineTag>() : null;
            if (existing != null && (tag == null
                || !Mathf.Approximately(tag.Size, desired)
                || !Mathf.Approximately(tag.OffsetY, offsetY)
                || Quaternion.Angle(tag.Rotation, spineRotation) > 0.5f))
            {
                existing.name = SpinesName + "_Removed";
                UnityEngine.Object.Destroy(existing.gameObject);
                existing = null;
            }

            if (existing == null)
            {
                // Lengths divided through the bone's lossy scale, so they come
                // out the same at every character scale.
                float boneScale = bone.lossyScale.x;
                if (Mathf.Abs(boneScale) < 0.0001f)
                {
                    return;
                }

                GameObject prop = ModelBorrow.Attach(bone, SpinesName, "UndeadBjornRibcage", new Vector3(0f, offsetY / boneScale, 0f), spineRotation, desired / boneScale, "Sverm");

                if (prop == null)
                {
                    return;
                }

                SvermVisuals.SvermSpineTag newTag = prop.AddComponent<SvermVisuals.SvermSpineTag>();
                newTag.Size = desired;
                newTag.Rotation = spineRotation;
                newTag.OffsetY = offsetY;
                existing = prop.transform;
            }

            TintBorrowed(existing.gameObject, state);
        }

        // Warns once that the configured spine bone is missing, listing the
        // spine bones the rig does have.
        private static void WarnMissingSpineBone(Player player)
        {
            if (warnedMissingSpineBone)
            {
                return;
            }

            warnedMissingSpineBone = true;

            System.Text.StringBuilder found = new System.Text.StringBuilder();
            VisEquipment visEq = player != null ? player.GetComponent<VisEquipment>() : null;
            if (visEq != null && visEq.m_bodyModel != null && visEq.m_bodyModel.bones != null)
            {
                foreach (Transform candidate in visEq.m_bodyModel.bones)
                {
                    if (candidate != null && candidate.name.ToLowerInvariant().Contains("spine"))
                    {
                        found.Append(candidate.name).Append(' ');
                    }
                }
            }

            Jotunn.Logger.LogWarning($"[Sverm] No bone called '{SvermConfigManagement.Bone}' in this rig; the crest has nowhere to sit. Spine bones this rig actually has: {(found.Length > 0 ? found.ToString().Trim() : "none found")}. Set one of those in the Bone key under [Sverm - Dorsal Spines].");
        }

        // Motes under the player while falling, for stages whose rules soften
        // falls.  The holder is built once and shown only mid-fall.
        public static void ApplyGlideMotes(Player player)
        {
            if (player == null)
            {
                return;
            }

            GameObject visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            if (visual == null)
            {
                return;
            }

            bool want = IsSvermPlayer(player)
                && !player.IsDead()
                && SvermProgression.GetRules(GetRenderState(player)).FallDamageModifier < 0f;

            Transform existing = visual.transform.Find(MotesName);

            if (!want)
            {
                if (existing != null)
                {
                    existing.name = MotesName + "_Removed";
                    UnityEngine.Object.Destroy(existing.gameObject);
                }

                return;
            }

            if (existing == null)
            {
                existing = BuildGlideMotes(visual.transform);
                if (existing == null)
                {
                    return;
                }
            }

            bool airborne = !player.IsOnGround() && !player.IsSwimming() && player.GetVelocity().y < -0.5f;

            if (existing.gameObject.activeSelf != airborne)
            {
                existing.gameObject.SetActive(airborne);
            }

            if (airborne)
            {
                TintBorrowed(existing.gameObject, GetRenderState(player));
            }
        }

        private static Transform BuildGlideMotes(Transform parent)
        {
            GameObject source = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("FireFlies");
            if (source == null)
            {
                Jotunn.Logger.LogWarning("[Sverm] No 'FireFlies' to borrow; falls stay unlit.");
                return null;
            }

            // Inactive from the first frame: nothing shows until the caller
            // decides the player is falling.
            GameObject holder = new GameObject(MotesName);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = Vector3.zero;
            holder.SetActive(false);

            GameObject motes = UnityEngine.Object.Instantiate(source, holder.transform);
            motes.name = "motes";
            motes.transform.localPosition = Vector3.zero;
            motes.transform.localRotation = Quaternion.identity;

            // Only the renderers are wanted: scripts, colliders and net views
            // are stripped right away.
            MonoBehaviour[] components = motes.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(components[i]);
                }
            }

            Collider[] colliders = motes.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(colliders[i]);
                }
            }

            ZNetView[] views = motes.GetComponentsInChildren<ZNetView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                if (views[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(views[i]);
                }
            }

            Jotunn.Logger.LogInfo("[Sverm] Glide motes built from 'FireFlies'.");
            return holder.transform;
        }

        // The carapace: the carapace armour pieces worn through VisEquipment's
        // stock item slots and tinted for the current stage.
        public static void ApplyCarapace(Player player)
        {
            if (player == null)
            {
                return;
            }

            VisEquipment visEq = player.GetComponent<VisEquipment>();
            if (visEq == null)
            {
                return;
            }

            if (!IsSvermPlayer(player))
            {
                // Gone the second the race changes: the equipped items go back
                // on, and the mark is released.
                CarapaceMark stale = player.GetComponent<CarapaceMark>();
                if (stale != null)
                {
                    UnityEngine.Object.Destroy(stale);
                    RestoreEquipmentVisuals(player, visEq);
                }

                return;
            }

            if (player.GetComponent<CarapaceMark>() == null)
            {
                player.gameObject.AddComponent<CarapaceMark>();
            }

            visEq.SetChestItem(VisualHash("ArmorCarapaceChest"));
            visEq.SetLegItem(VisualHash("ArmorCarapaceLegs"));
            visEq.SetHelmetItem(VisualHash("HelmetCarapace"));

            // The state can change without the gear doing, so the worn pieces
            // are restyled on every call.
            int state = GetRenderState(player);
            TintInstances(Traverse.Create(visEq).Field("m_chestItemInstances").GetValue(), state);
            TintInstances(Traverse.Create(visEq).Field("m_legItemInstances").GetValue(), state);
            TintInstances(Traverse.Create(visEq).Field("m_helmetItemInstance").GetValue(), state);
        }

        // Hands the body back what it had: the equipped items are re-worn
        // through the same VisEquipment calls.
        private static void RestoreEquipmentVisuals(Player player, VisEquipment visEq)
        {
            visEq.SetChestItem(EquippedVisualHash(player, "m_chestItem"));
            visEq.SetLegItem(EquippedVisualHash(player, "m_legItem"));
            visEq.SetHelmetItem(EquippedVisualHash(player, "m_helmetItem"));
        }

        private static int VisualHash(string prefabName)
        {
            return string.IsNullOrEmpty(prefabName) ? 0 : prefabName.GetStableHashCode();
        }

        // Nothing worn means an empty hash, which the setters treat as
        // "unwear".
        private static int EquippedVisualHash(Player player, string field)
        {
            ItemDrop.ItemData item = Traverse.Create(player).Field<ItemDrop.ItemData>(field).Value;
            return item == null || item.m_dropPrefab == null ? 0 : VisualHash(item.m_dropPrefab.name);
        }

        // VisEquipment keeps one instance per item, or a list of them for the
        // items it renders twice.
        private static void TintInstances(object value, int state)
        {
            if (value is GameObject single)
            {
                Tint(single, state);
                return;
            }

            if (value is System.Collections.Generic.List<GameObject> many)
            {
                foreach (GameObject item in many)
                {
                    Tint(item, state);
                }
            }
        }

        // The configured ember emission, scaled by its configured strength.
        private static Color EmberColor()
        {
            return SvermConfig.EmberEmission * SvermConfigManagement.EmberStrength;
        }

        // Stock renderers on the worn armour: the tint goes on the material's
        // own channels, so no texture is ever touched.
        private static void Tint(GameObject instance, int state)
        {
            if (instance == null)
            {
                return;
            }

            Color colour = SvermCarapace.GetTint(state);

            bool core = SvermProgression.GetRules(state).Emberform;

            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer rend in renderers)
            {
                // materials, not sharedMaterials: the clone is this object's own.
                Material[] mats = rend.materials;
                foreach (Material mat in mats)
                {
                    if (mat == null)
                    {
                        continue;
                    }

                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", colour);
                    }

                    if (mat.HasProperty("_SkinColor"))
                    {
                        mat.SetColor("_SkinColor", colour);
                    }

                    if (mat.HasProperty("_EmissionColor"))
                    {
                        mat.SetColor("_EmissionColor", core ? EmberColor() : Color.black);
                        if (core)
                        {
                            mat.EnableKeyword("_EMISSION");
                        }
                    }
                }
            }
        }

        // Borrowed props get the "Custom/Creature" shader where it is found,
        // then the same channels as the equipment.
        private static void TintBorrowed(GameObject holder, int state)
        {
            if (holder == null)
            {
                return;
            }

            Color colour = SvermCarapace.GetTint(state);

            bool core = SvermProgression.GetRules(state).Emberform;

            Shader creature = Shader.Find("Custom/Creature");

            Renderer[] renderers = holder.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer rend in renderers)
            {
                Material[] mats = rend.materials;
                foreach (Material mat in mats)
                {
                    if (mat == null)
                    {
                        continue;
                    }

                    if (creature != null)
                    {
                        mat.shader = creature;
                    }

                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", colour);
                    }

                    if (mat.HasProperty("_EmissionColor"))
                    {
                        mat.SetColor("_EmissionColor", core ? EmberColor() : Color.black);
                        if (core)
                        {
                            mat.EnableKeyword("_EMISSION");
                        }
                    }
                }
            }
        }

        // An exact name first, then a case-insensitive partial match, so rigs
        // that name their bones differently still resolve.
        private static Transform FindBone(Player player, string boneName)
        {
            VisEquipment visEq = player.GetComponent<VisEquipment>();
            if (visEq == null || visEq.m_bodyModel == null || visEq.m_bodyModel.bones == null)
            {
                return null;
            }

            foreach (Transform bone in visEq.m_bodyModel.bones)
            {
                if (bone != null && bone.name == boneName)
                {
                    return bone;
                }
            }

            string wanted = boneName.ToLowerInvariant();
            foreach (Transform bone in visEq.m_bodyModel.bones)
            {
                if (bone != null && bone.name.ToLowerInvariant().Contains(wanted))
                {
                    return bone;
                }
            }

            return null;
        }

        // Tags a borrowed spine with what it was built against, so a changed
        // config can be told apart from a matching one on the next pass.
        public class SvermSpineTag : MonoBehaviour
        {
            public float Size;
            public float OffsetY;
            public Quaternion Rotation = Quaternion.identity;
        }

        // Marks a player wearing the carapace, so the restore path knows when
        // to hand the equipped items back.
        private class CarapaceMark : MonoBehaviour { }

        // Marks a Visual whose scale this mod set, so it can be handed back.
        private class SvermScaleMark : MonoBehaviour { }
    }
}

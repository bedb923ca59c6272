/*
 * Resolves a player's race, look and progression from the networked ZDO first and local custom
 * data second, and drives the skeleton's cosmetics from that. FitHelmet keeps the worn helmet
 * attached and either hides it by scale or offsets it. It caches the joint axes once and stores a
 * base pose on each helmet instance, so offsets never build up from call to call; UnfitHelmet
 * undoes both. The head flame finds a torch prefab once and clones only its fire particle systems
 * through BorrowEffect, which strips each clone to transforms, particles and lights before
 * switching it on; Apply then moves the result above the head bone on every call.
 */
using System;
using UnityEngine;
using Jotunn.Managers;
using HarmonyLib;

namespace RacesOfValheim
{
    /// <summary>
    /// Skeleton race visuals: the race lookup, the helmet fitted over the skull,
    /// borrowed effects and the flame above the head.
    /// </summary>
    public static class SkeletonVisuals
    {
        public const string RaceId = "Skeleton";

        // Per-player helmet preference: the owner publishes it on its own ZDO,
        // other clients read it from there.
        public const string ShowHelmetZdoKey = "RacesOfValheim_SkeletonShowHelmet";

        /// <summary>
        /// Set by the first successful FindFitAxes and then reused for every player and every
        /// joint; FitHelmet skips the axis search while this is true.
        /// </summary>
        private static bool fitAxesFound;
        private static Vector3 fitUpAxis;      // local-axis direction of world Up
        private static Vector3 fitForwardAxis; // local-axis direction of facing forward
        /// <summary>
        /// The look is published on the ZDO under this key and kept locally in custom data under
        /// LookDataKey; GetLook reads them in that order.
        /// </summary>
        public const string LookZdoKey = "RacesOfValheim_SkeletonLook";
        public const string LookDataKey = "SkeletonLook";

        /// <summary>
        /// Reads the ZDO string when present and non-empty, then custom data "Race", then falls
        /// back to "Human"; an empty ZDO value, as before anything is published, falls through to
        /// custom data.
        /// </summary>
        public static string GetPlayerRace(Player player)
        {
            if (player == null) return "Human";
            var zNetView = player.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                string race = zNetView.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(race)) return race;
            }
            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out string savedRace))
                return savedRace;
            return "Human";
        }

        public static bool IsSkeletonPlayer(Player player) =>
            GetPlayerRace(player) == RaceId;

        /// <summary>
        /// Both the config switch and the race must hold; with BodyModelEnabled off, no player
        /// shows the skeleton body.
        /// </summary>
        public static bool ShowsSkeletonBody(Player player) =>
            SkeletonConfig.BodyModelEnabled.Value && IsSkeletonPlayer(player);

        // The local player uses its own setting; remote players are read from
        // the preference they published on their ZDO.
        public static bool ShowsHelmet(Player player)
        {
            if (player == null) return false;
            var zNetView = player.GetComponent<ZNetView>();
            // The local player never reads the ZDO, even when it is valid; a remote player with no
            // published value reads false, and one without a valid view falls back to the local
            // config.
            if (player != Player.m_localPlayer && zNetView != null && zNetView.IsValid())
                return zNetView.GetZDO().GetBool(ShowHelmetZdoKey, false);
            return SkeletonConfig.ShowHelmet.Value;
        }

        /// <summary>
        /// Only the owner writes, and only when the stored value differs, so calling this every
        /// frame leaves the ZDO untouched while the setting is unchanged.
        /// </summary>
        public static void PublishShowHelmet(Player player)
        {
            var zNetView = player != null ? player.GetComponent<ZNetView>() : null;
            if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner()) return;
            bool show = SkeletonConfig.ShowHelmet.Value;
            if (zNetView.GetZDO().GetBool(ShowHelmetZdoKey, false) != show)
                zNetView.GetZDO().Set(ShowHelmetZdoKey, show);
        }

        /// <summary>
        /// Hides or shows a cosmetic equipment piece without losing its
        /// attachment: hidden pieces are scaled to zero and their renderers
        /// switched off; shown pieces get the given size back.
        /// </summary>
        public static void SetEquipmentPieceHidden(GameObject instance, bool hidden,
            float shownSize = 1f)
        {
            if (instance == null) return;
            // Example: shownSize 1.298 gives a scale of (1.298, 1.298, 1.298); hidden gives zero
            // whatever shownSize is.
            Vector3 wanted = hidden ? Vector3.zero : Vector3.one * shownSize;
            // Scale and renderer flags are written only when they differ; inactive children are
            // included, so a child switched on later is already hidden.
            if (instance.transform.localScale != wanted) instance.transform.localScale = wanted;
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
                if (renderer.enabled == hidden) renderer.enabled = !hidden;
        }

        /// <summary>
        /// Finds which local axis of the joint carries the player's up and which
        /// the player's forward. Refuses when either match is not clear.
        /// </summary>
        private static bool FindFitAxes(Transform joint, Player player)
        {
            Vector3 upAxis = ClosestLocalAxis(joint, player.transform.up);
            Vector3 forwardAxis = ClosestLocalAxis(joint, player.transform.forward);

            // ClosestLocalAxis returns unit axes, so each dot is the cosine between the chosen
            // axis and the player's direction; 0.8 accepts up to about 37 degrees, so a joint
            // turned near the diagonal between two axes is refused and the search runs again on
            // the next FitHelmet.
            bool clear =
                Vector3.Dot(joint.TransformDirection(upAxis), player.transform.up) >= 0.8f &&
                Vector3.Dot(joint.TransformDirection(forwardAxis), player.transform.forward) >= 0.8f;
            if (!clear) return false;

            fitUpAxis = upAxis;
            fitForwardAxis = forwardAxis;
            fitAxesFound = true;
            Jotunn.Logger.LogInfo($"[Skeleton] Helmet fit on '{joint.name}': up = local {upAxis}, forward = local {forwardAxis}, joint scale {joint.lossyScale}.");
            return true;
        }

        // Offsets along the joint's up and forward axes, and the fitted size.
        private const string FitBoneName = "SkeletonHelmetFitBone";
        /// <summary>
        /// Helmet values offset and size the whole instance in FitHelmet; Hood values place and
        /// size the fit bone in FitSkinnedParts; both offsets run along the cached axes.
        /// </summary>
        private const float HelmetFitUp = 0.068f, HelmetFitForward = -0.053f, HelmetFitSize = 1.298f;
        private const float HoodFitUp = 0.041f, HoodFitForward = -0.071f, HoodFitSize = 1.246f;

        private static Vector3 FitOffset(Transform joint, float up, float forward)
        {
            // Turns the cached local axes into world directions and scales them; the result is a
            // world vector that callers convert into their own parent's local space.
            return joint.TransformDirection(fitUpAxis) * up + joint.TransformDirection(fitForwardAxis) * forward;
        }

        /// <summary>
        /// Fits the worn helmet over the skull, or hides it when it is not shown.
        /// </summary>
        public static void FitHelmet(Player player, VisEquipment vis, bool show)
        {
            // The instance and joint are private VisEquipment fields read through Traverse; with
            // no instance nothing is worn and nothing is done.
            var instance = vis != null ? Traverse.Create(vis).Field<GameObject>("m_helmetItemInstance").Value : null;
            if (instance == null) return;
            if (!show)
            {
                // Hidden by scale rather than deactivated, so the attachment stays.
                SetEquipmentPieceHidden(instance, true);
                return;
            }
            var joint = Traverse.Create(vis).Field<Transform>("m_helmet").Value;
            // Counts as a hood only when the instance hangs directly under the helmet joint; that
            // case gets HelmetFitSize and the positional offset, any other gets size 1 and no
            // offset.
            bool wearingHood = joint != null && instance.transform.parent == joint;
            SetEquipmentPieceHidden(instance, false, wearingHood ? HelmetFitSize : 1f);
            var pose = instance.GetComponent<HelmetBasePose>();
            // The base position is captured only on the first fit, before any offset is added, so
            // later calls compute the target from it instead of stacking offsets each frame.
            if (pose == null)
            {
                pose = instance.AddComponent<HelmetBasePose>();
                pose.Position = instance.transform.localPosition;
            }
            if (joint == null)
                return;
            // Without a clear axis match the piece stays shown at its size but without offset, and
            // the search repeats on the next call.
            if (!fitAxesFound && !FindFitAxes(joint, player)) return;
            if (wearingHood)
            {
                Vector3 lean = FitOffset(joint, HelmetFitUp, HelmetFitForward);
                // InverseTransformVector includes the joint's scale, so the world-length offset
                // becomes the matching distance in the joint's local units.
                Vector3 targetPos = pose.Position + joint.InverseTransformVector(lean);
                if (instance.transform.localPosition != targetPos) instance.transform.localPosition = targetPos;
            }
            // Skinned parts are fitted whether or not the piece counts as a hood.
            FitSkinnedParts(player, instance, pose, joint);
        }

        // Helmets whose Cloth part was already logged.
        private static readonly System.Collections.Generic.HashSet<string> loggedCloth =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Name marks of particle systems that are not flame.
        /// </summary>
        private static readonly string[] NotFire =
            { "sparkle", "sparcle", "glitter", "pickup", "shine", "twinkle" };

        /// <summary>
        /// Sources already logged once each, so the dump happens once per
        /// source rather than once per clone.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> loggedParticles =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Lookup names already logged once each, whatever they resolved to.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> loggedResolutions =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Lives on the helmet instance: its unoffset local position and, by matching index, each
        /// rebound skinned mesh together with its bone array from before the swap.
        /// </summary>
        private class HelmetBasePose : MonoBehaviour
        {
            public Vector3 Position;
            public readonly System.Collections.Generic.List<SkinnedMeshRenderer> Fitted =
                new System.Collections.Generic.List<SkinnedMeshRenderer>();
            public readonly System.Collections.Generic.List<Transform[]> OriginalBones =
                new System.Collections.Generic.List<Transform[]>();
        }

        /// <summary>
        /// Rebinds every skinned part of the helmet that is bound to the player's
        /// Head bone to a private fit bone under the head, placed at the hood
        /// offset and size.
        /// </summary>
        private static void FitSkinnedParts(Player player, GameObject helmet, HelmetBasePose pose, Transform joint)
        {
            var animator = player.GetComponentInChildren<Animator>();
            var head = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (head == null) return;

            Transform fitBone = null;
            foreach (var mesh in helmet.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Meshes already rebound are skipped, so a repeated call never records the fit
                // bone as an original bone.
                if (pose.Fitted.Contains(mesh)) continue;
                var bones = mesh.bones;
                int headIdx = System.Array.IndexOf(bones, head);
                // Meshes not skinned to the head bone keep their bones untouched.
                if (headIdx < 0) continue;
                // The fit bone is found or created only once some mesh needs it.
                if (fitBone == null) fitBone = GetFitBone(head);
                pose.Fitted.Add(mesh);
                // The copy is saved before the swap so UnfitHelmet can restore the head bone;
                // Fitted and OriginalBones grow together and must stay index-aligned.
                pose.OriginalBones.Add((Transform[])bones.Clone());
                bones[headIdx] = fitBone;
                // Reassigned so the renderer takes the swapped array.
                mesh.bones = bones;
                if (mesh.GetComponent<Cloth>() != null && loggedCloth.Add(helmet.name))
                    Jotunn.Logger.LogInfo($"[Skeleton] Helmet '{helmet.name}': skinned part '{mesh.name}' carries Cloth; its Head bone was swapped for the fit bone.");
            }
            // Nothing has ever been fitted on this instance, so no fit bone is positioned.
            if (pose.Fitted.Count == 0) return;

            // When every mesh was fitted by an earlier call, the loop leaves fitBone null, so the
            // existing bone is looked up again and still repositioned on each call.
            if (fitBone == null) fitBone = GetFitBone(head);
            // The world offset is expressed in the head's local space, so the fit bone sits at the
            // hood offset from the head; HoodFitSize then scales every vertex bound to it.
            Vector3 wanted = head.InverseTransformVector(FitOffset(joint, HoodFitUp, HoodFitForward));
            Vector3 scale = Vector3.one * HoodFitSize;
            if (fitBone.localPosition != wanted) fitBone.localPosition = wanted;
            if (fitBone.localScale != scale) fitBone.localScale = scale;
        }

        private static Transform GetFitBone(Transform head)
        {
            // Found by name under the head, so one fit bone per head is shared by every helmet and
            // reused across refits.
            var existing = head.Find(FitBoneName);
            if (existing != null) return existing;
            var bone = new GameObject(FitBoneName).transform;
            // Local transform kept and rotation set to identity, so the fit bone starts aligned
            // with the head; later code changes only its position and scale.
            bone.SetParent(head, false);
            bone.localRotation = Quaternion.identity;
            return bone;
        }

        /// <summary>
        /// Undoes FitHelmet: shows the piece at its own size and restores its
        /// base position and original bones.
        /// </summary>
        public static void UnfitHelmet(VisEquipment vis)
        {
            var instance = vis != null ? Traverse.Create(vis).Field<GameObject>("m_helmetItemInstance").Value : null;
            if (instance == null) return;
            // Shown again at size 1.
            SetEquipmentPieceHidden(instance, false);
            var pose = instance.GetComponent<HelmetBasePose>();
            // No pose means the instance was never fitted and has nothing to restore.
            if (pose == null) return;
            if (instance.transform.localPosition != pose.Position)
                instance.transform.localPosition = pose.Position;
            // Meshes destroyed since fitting are skipped; both lists are then cleared, while the
            // HelmetBasePose stays so a later FitHelmet reuses its base position.
            for (int i = 0; i < pose.Fitted.Count; i++)
                if (pose.Fitted[i] != null)
                    pose.Fitted[i].bones = pose.OriginalBones[i];
            pose.Fitted.Clear();
            pose.OriginalBones.Clear();
        }

        /// <summary>
        /// Unit axis (x, y or z, with its sign) of the joint's local space
        /// closest to a world direction.
        /// </summary>
        private static Vector3 ClosestLocalAxis(Transform joint, Vector3 worldDir)
        {
            // Example: local (0.2, -0.9, 0.1) gives sizes (0.2, 0.9, 0.1); y is largest, so the
            // result is (0, -1, 0). Ties go to x over y and y over z.
            Vector3 local = joint.InverseTransformDirection(worldDir);
            Vector3 size = new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
            if (size.x >= size.y && size.x >= size.z) return new Vector3(Mathf.Sign(local.x), 0f, 0f);
            if (size.y >= size.z) return new Vector3(0f, Mathf.Sign(local.y), 0f);
            return new Vector3(0f, 0f, Mathf.Sign(local.z));
        }

        /// <summary>
        /// Searched in this order; the first with a fire particle system wins.
        /// </summary>
        private static readonly string[] FlameSourcePrefabs =
            { "piece_groundtorch_wood", "piece_groundtorch", "fire_pit" };

        /// <summary>
        /// The skeleton's progression state as published on the player's ZDO,
        /// or the local state when there is no valid ZDO.
        /// </summary>
        public static int GetProgressionState(Player player)
        {
            // Reads 0 when the key is absent from a valid ZDO.
            var zNetView = player != null ? player.GetComponent<ZNetView>() : null;
            if (zNetView != null && zNetView.IsValid())
                return zNetView.GetZDO().GetInt("RacesOfValheim_SkeletonState", 0);
            return BossProgressionManager.GetCurrentProgressionState();
        }

        public static string GetLook(Player player)
        {
            if (player == null) return "";
            var zNetView = player.GetComponent<ZNetView>();
            // Unlike GetPlayerRace, a valid ZDO answers even when empty; custom data is read only
            // when there is no valid view.
            if (zNetView != null && zNetView.IsValid())
                return zNetView.GetZDO().GetString(LookZdoKey, "");
            if (player.m_customData != null && player.m_customData.TryGetValue(LookDataKey, out string local))
                return local;
            return "";
        }

        public static string GetModel(Player player, int state)
        {
            return SkeletonProgression.ResolveModel(state, GetLook(player));
        }

        // -------------------------------------------------------------------------
        // The flame above the skull
        // -------------------------------------------------------------------------

        /// <summary>
        /// A particle system counts as fire unless its name carries one of the
        /// NotFire marks.
        /// </summary>
        private static bool IsFire(GameObject candidate)
        {
            // Lower-cased before matching: "Flare_Sparkle" becomes "flare_sparkle", contains
            // "sparkle" and is not fire, while a name with none of the marks counts as fire.
            string name = candidate.name.ToLower();
            foreach (string mark in NotFire)
                if (name.Contains(mark)) return false;
            return true;
        }

        private static void LogClonedOnce(GameObject source)
        {
            // Keyed by source name, so the many clones of one source log a single line.
            if (!loggedParticles.Add(source.name)) return;
            var kept = new System.Collections.Generic.List<string>();
            // Lists the component types that are not pure VFX when meshes are kept.
            foreach (var comp in source.GetComponentsInChildren<Component>(true))
                if (comp != null && !IsPureVfx(comp, keepMeshes: true))
                    kept.Add(comp.GetType().Name);
            Jotunn.Logger.LogInfo($"[Skeleton] Head flame: cloned '{source.name}'" +
                (kept.Count == 0 ? "." : ", stripped " + string.Join(", ", kept.ToArray()) + "."));
        }

        /// <summary>
        /// One line per lookup name: what it resolved to, its path, its particle
        /// system and that particle system's material, shader and start colour.
        /// </summary>
        public static void LogResolvedPrefabOnce(string wanted, GameObject resolved)
        {
            // Add returns false for a name already seen, so repeat lookups, null or not, log
            // nothing.
            if (!loggedResolutions.Add(wanted)) return;
            if (resolved == null)
            {
                Jotunn.Logger.LogWarning($"[Skeleton] Prefab lookup '{wanted}' resolved to NOTHING.");
                return;
            }
            string path = resolved.name;
            // Builds the path by prepending each parent's name up to the root, e.g.
            // "Root/Child/Flame".
            for (Transform parent = resolved.transform.parent; parent != null; parent = parent.parent)
                path = parent.name + "/" + path;
            var particles = resolved.GetComponentInChildren<ParticleSystem>(true);
            var particleRenderer = particles != null ? particles.GetComponent<ParticleSystemRenderer>() : null;
            var material = particleRenderer != null ? particleRenderer.sharedMaterial : null;
            Jotunn.Logger.LogInfo($"[Skeleton] Prefab lookup '{wanted}' resolved to '{path}' (root={resolved.transform.parent == null}) " +
                $"particle='{(particles != null ? particles.name : "none")}' " +
                $"material='{(material != null ? material.name : "none")}' " +
                $"shader='{(material != null && material.shader != null ? material.shader.name : "none")}' " +
                $"startColor={(particles != null ? particles.main.startColor.color.ToString() : "-")}");
        }

        /// <summary>
        /// The first torch or fire prefab that carries a fire particle system.
        /// Resolved once; the result is cached.
        /// </summary>
        private static GameObject ResolveFlameSource()
        {
            // The flag is set before the search, so a failed search is also remembered; every
            // later call returns the cached value, which stays null when nothing matched.
            if (flameSourceResolved) return cachedFlameSource;
            flameSourceResolved = true;
            foreach (string name in FlameSourcePrefabs)
            {
                GameObject candidate = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (candidate == null) continue;
                bool fire = false;
                foreach (var particles in candidate.GetComponentsInChildren<ParticleSystem>(true))
                    if (IsFire(particles.gameObject)) { fire = true; break; }
                // A candidate whose particle systems all fail IsFire is skipped.
                if (!fire) continue;
                Jotunn.Logger.LogInfo($"[Skeleton] Head flame source resolved to '{name}'.");
                return cachedFlameSource = candidate;
            }
            Jotunn.Logger.LogWarning($"[Skeleton] No fire prefab resolved ({string.Join(", ", FlameSourcePrefabs)}); the skull stays unlit.");
            return null;
        }

        private static GameObject cachedFlameSource;
        private static bool flameSourceResolved;

        /// <summary>
        /// Strips a borrowed effect down to transforms, particles, lights and,
        /// if asked, meshes. Runs up to four passes; whatever still cannot be
        /// removed is logged.
        /// </summary>
        public static void StripToVfx(GameObject root, bool keepMeshes, string label)
        {
            if (root == null) return;
            // Scripts go first in each pass because components they require cannot be removed
            // while they remain; DestroyImmediate makes each removal visible to the next query,
            // and later passes pick up anything a removed component was still holding.
            for (int pass = 0; pass < 4; pass++)
            {
                bool removed = false;
                foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (var comp in root.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null || IsPureVfx(comp, keepMeshes)) continue;
                    UnityEngine.Object.DestroyImmediate(comp);
                    removed = true;
                }
                // A pass that removes nothing ends the stripping, with nothing left to log.
                if (!removed) return;
            }
            // Reached only after four passes that each removed something; every remaining non-VFX
            // component is logged by type and object.
            foreach (var comp in root.GetComponentsInChildren<Component>(true))
                if (comp != null && !IsPureVfx(comp, keepMeshes))
                    Jotunn.Logger.LogWarning($"[{label}] '{comp.GetType().Name}' on '{comp.gameObject.name}' could not be stripped off the borrowed effect; it will run on the player.");
        }

        private static bool IsPureVfx(Component comp, bool keepMeshes)
        {
            // Transform is always kept since every object must have one; meshes are kept only when
            // keepMeshes is set.
            if (comp is Transform || comp is ParticleSystem || comp is ParticleSystemRenderer || comp is Light)
                return true;
            return keepMeshes && (comp is MeshRenderer || comp is MeshFilter);
        }

        /// <summary>
        /// Clones a source effect under an inactive holder, strips it to its
        /// visual parts, then moves it under the parent and switches it on.
        /// </summary>
        public static GameObject BorrowEffect(GameObject source, Transform parent, string cloneName,
            bool keepMeshes, string label)
        {
            if (source == null || parent == null) return null;
            // Instantiating under an inactive holder keeps the clone inactive in the hierarchy, so
            // its scripts are not woken before StripToVfx removes them.
            var holder = new GameObject("BorrowedEffectHolder");
            holder.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(source, holder.transform);
            clone.name = cloneName;
            StripToVfx(clone, keepMeshes, label);
            // Passing false keeps the source's local position, rotation and scale rather than its
            // world placement.
            clone.transform.SetParent(parent, false);
            // The holder is destroyed only after the clone has left it, otherwise the clone would
            // go with it.
            UnityEngine.Object.DestroyImmediate(holder);
            clone.SetActive(true);
            // Lights and renderers are forced on, since the clone may carry them disabled from the
            // source.
            foreach (var light in clone.GetComponentsInChildren<Light>(true))
                light.enabled = true;
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = true;
            return clone;
        }

        /// <summary>
        /// Builds the fire aura around the player once, from the same torch fire as the head
        /// flame; disabling destroys it.
        /// </summary>
        public static void EnsureFireAura(Player player, bool enable, ref GameObject aura)
        {
            // The held aura is kept while enabled; a failed build is retried on the next call.
            if (enable)
            {
                if (aura == null && player != null)
                    aura = BorrowEffect(ResolveFlameSource(), player.transform, "SkeletonFireAuraVFX", false, RaceId);
                return;
            }
            if (aura == null) return;
            UnityEngine.Object.Destroy(aura);
            aura = null;
        }

        /// <summary>
        /// Fire borrowed from a torch prefab, kept just above the head bone.
        /// </summary>
        public class HeadFlame
        {
            /// <summary>
            /// Height is in world units above the head bone; Scale enlarges the flame through its
            /// holder's local scale.
            /// </summary>
            private const float Height = 0.18f;
            private const float Scale = 1.8f;
            private GameObject m_instance;
            private Transform m_headBone;

            public void Apply(Player player, bool enable)
            {
                // Disabling only deactivates, so the built instance is reused; enabling builds on
                // first use and retries on later calls while Build keeps failing.
                if (!enable)
                {
                    if (m_instance != null && m_instance.activeSelf) m_instance.SetActive(false);
                    return;
                }
                if (player == null) return;
                if (m_instance == null && !Build(player)) return;
                if (!m_instance.activeSelf) m_instance.SetActive(true);
                // The holder hangs under the player, not the head bone, so only its position
                // follows the head: each call sets it 0.18 world units straight up from the head
                // bone, whatever the head's tilt.
                if (m_headBone != null)
                    m_instance.transform.position = m_headBone.position + Vector3.up * Height;
            }

            private bool Build(Player player)
            {
                var animator = player.GetComponentInChildren<Animator>();
                m_headBone = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
                // Without a head bone nothing is built and m_instance stays null, so the next
                // Apply tries again.
                if (m_headBone == null) return false;
                GameObject source = ResolveFlameSource();
                if (source == null) return false;
                m_instance = new GameObject("SkeletonHeadFlameVFX");
                m_instance.transform.SetParent(player.transform, false);
                m_instance.transform.localScale = Vector3.one * Scale;
                foreach (var particles in source.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Only fire systems are borrowed, each keeping its own name.
                    if (!IsFire(particles.gameObject)) continue;
                    var clone = BorrowEffect(particles.gameObject, m_instance.transform, particles.gameObject.name, false, RaceId);
                    if (clone == null) continue;
                    // Nested systems are borrowed on their own pass (fire) or not at all (not fire).
                    foreach (var nested in clone.GetComponentsInChildren<ParticleSystem>(true))
                        if (nested != null && nested.gameObject != clone)
                            UnityEngine.Object.DestroyImmediate(nested.gameObject);
                    LogClonedOnce(particles.gameObject);
                    clone.transform.localPosition = Vector3.zero;
                    clone.transform.localRotation = Quaternion.identity;
                    var main = clone.GetComponent<ParticleSystem>().main;
                    // Hierarchy scaling makes the particles take the holder's 1.8 scale.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // Example: a light with range 10 and intensity 2 ends with range 5 and intensity
                // 1.2.
                foreach (var light in m_instance.GetComponentsInChildren<Light>(true))
                {
                    light.range *= 0.5f;
                    light.intensity *= 0.6f;
                }
                // Returns true even when no fire system was cloned, so an empty holder is kept and
                // not rebuilt.
                return true;
            }
        }
    }
}

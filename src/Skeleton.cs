using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    /// <summary>
    /// Player-character visuals for the skeleton race: the head flame, and what
    /// happens to the familiar skull look as the necromancer progression advances.
    /// </summary>
    public static class SkeletonVisuals
    {
        public const string RaceId = "Skeleton";
        public const string LookZdoKey = "RacesOfValheim_SkeletonLook";
        public const string LookDataKey = "SkeletonLook";

        public static string GetPlayerRace(Player player)
        {
            if (player == null)
                return "Human";

            ZNetView netView = player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                string raceFromZdo = netView.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(raceFromZdo))
                    return raceFromZdo;
            }

            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out string race))
                return race;

            return "Human";
        }

        public static bool IsSkeletonPlayer(Player player) => GetPlayerRace(player) == RaceId;

        /// <summary>
        /// Whether this skeleton appears through the skeleton body model: the option
        /// is on and the player's race is the skeleton.
        /// </summary>
        public static bool ShowsSkeletonBody(Player player)
            => SkeletonConfig.BodyModelEnabled.Value && IsSkeletonPlayer(player);

        /// <summary>
        /// Hides or restores one equipment instance: its scale first, then every
        /// renderer under it.
        /// </summary>
        public static void SetEquipmentPieceHidden(GameObject instance, bool hidden)
        {
            if (instance == null)
                return;

            Vector3 wanted = hidden ? Vector3.zero : Vector3.one;
            if (instance.transform.localScale != wanted)
                instance.transform.localScale = wanted;

            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.enabled == hidden)
                    renderer.enabled = !hidden;
            }
        }

        /// <summary>
        /// Reads the chosen design from the player's ZDO, or from the player's custom
        /// data when there is no valid ZDO.
        /// </summary>
        public static string GetLook(Player player)
        {
            if (player == null)
                return "";

            ZNetView netView = player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
                return netView.GetZDO().GetString(LookZdoKey, "");

            if (player.m_customData != null && player.m_customData.TryGetValue(LookDataKey, out string data))
                return data;

            return "";
        }

        /// <summary>
        /// The progression state from the player's own ZDO rather than the local
        /// world state, so another peer's body renders its own look.
        /// </summary>
        public static int GetProgressionState(Player player)
        {
            ZNetView netView = player != null ? player.GetComponent<ZNetView>() : null;
            if (netView != null && netView.IsValid())
                return netView.GetZDO().GetInt("RacesOfValheim_SkeletonState", 0);

            return BossProgressionManager.GetCurrentProgressionState();
        }

        public static string GetModel(Player player, int state) => SkeletonProgression.ResolveModel(state, GetLook(player));

        /// <summary>
        /// Prefabs the head flame is cloned from, in order of preference.
        /// </summary>
        private static readonly string[] FlameSourcePrefabs = new[]
        {
            "piece_groundtorch_wood",
            "piece_groundtorch",
            "fire_pit",
        };

        /// <summary>
        /// Words that disqualify a particle as flame even when it looks right.
        /// </summary>
        private static readonly string[] NotFire = new[]
        {
            "sparkle", "sparcle", "glitter", "pickup", "shine", "twinkle",
        };

        private static bool IsFire(GameObject candidate)
        {
            string name = candidate.name.ToLower();
            foreach (string rejected in NotFire)
            {
                if (name.Contains(rejected))
                    return false;
            }
            return true;
        }

        private static GameObject cachedFlameSource;
        private static bool flameSourceResolved;

        /// <summary>
        /// Names already logged, so each is logged only once.
        /// </summary>
        private static readonly HashSet<string> loggedParticles = new HashSet<string>();
        private static readonly HashSet<string> loggedResolutions = new HashSet<string>();

        private static GameObject ResolveFlameSource()
        {
            // Resolved once; the result, found or not, is kept.
            if (flameSourceResolved)
                return cachedFlameSource;
            flameSourceResolved = true;

            foreach (string name in FlameSourcePrefabs)
            {
                GameObject candidate = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (candidate == null)
                    continue;

                bool hasFire = false;
                foreach (ParticleSystem particles in candidate.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (IsFire(particles.gameObject))
                    {
                        hasFire = true;
                        break;
                    }
                }
                if (!hasFire)
                    continue;

                Logger.LogInfo($"[Skeleton] Head flame source resolved to '{name}'.");
                cachedFlameSource = candidate;
                return cachedFlameSource;
            }

            Logger.LogWarning(
                $"[Skeleton] No fire prefab resolved ({string.Join(", ", FlameSourcePrefabs)}); " +
                "the skull stays unlit.");
            return null;
        }

        /// <summary>
        /// Logs, once per source, which components a clone of it has stripped.
        /// </summary>
        private static void LogClonedOnce(GameObject source)
        {
            if (!loggedParticles.Add(source.name))
                return;

            List<string> removed = new List<string>();
            foreach (Component comp in source.GetComponentsInChildren<Component>(true))
            {
                if (comp == null || IsPureVfx(comp, true))
                    continue;
                removed.Add(comp.GetType().Name);
            }

            Logger.LogInfo($"[Skeleton] Head flame: cloned '{source.name}'" +
                (removed.Count == 0 ? "." : $", stripped {string.Join(", ", removed.ToArray())}."));
        }

        public static void LogResolvedPrefabOnce(string wanted, GameObject resolved)
        {
            if (!loggedResolutions.Add(wanted))
                return;

            if (resolved == null)
            {
                Logger.LogWarning($"[Skeleton] Prefab lookup '{wanted}' resolved to NOTHING.");
                return;
            }

            string path = resolved.name;
            for (Transform p = resolved.transform.parent; p != null; p = p.parent)
                path = p.name + "/" + path;

            ParticleSystem particles = resolved.GetComponentInChildren<ParticleSystem>(true);
            ParticleSystemRenderer renderer = particles != null ? particles.GetComponent<ParticleSystemRenderer>() : null;
            Material material = renderer != null ? renderer.sharedMaterial : null;

            Logger.LogInfo($"[Skeleton] Prefab lookup '{wanted}' resolved to '{path}' " +
                           $"(root={resolved.transform.parent == null}) " +
                           $"particle='{(particles != null ? particles.name : "none")}' " +
                           $"material='{(material != null ? material.name : "none")}' " +
                           $"shader='{(material != null && material.shader != null ? material.shader.name : "none")}' " +
                           $"startColor={(particles != null ? particles.main.startColor.color.ToString() : "-")}");
        }

        /// <summary>
        /// Removes everything that is not pure VFX from a borrowed effect: scripts,
        /// audio and physical collision.
        /// </summary>
        public static void StripToVfx(GameObject root, bool keepMeshes, string label)
        {
            if (root == null)
                return;

            // Up to four passes, since some components can only go once the ones that
            // require them are gone. Stops as soon as a pass removes nothing.
            for (int pass = 0; pass < 4; pass++)
            {
                bool removed = false;
                foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null)
                        continue;
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }

                foreach (Component comp in root.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null || IsPureVfx(comp, keepMeshes))
                        continue;
                    UnityEngine.Object.DestroyImmediate(comp);
                    removed = true;
                }

                if (!removed)
                    return;
            }

            // Name whatever survived the passes.
            foreach (Component comp in root.GetComponentsInChildren<Component>(true))
            {
                if (comp != null && !IsPureVfx(comp, keepMeshes))
                    Logger.LogWarning($"[{label}] '{comp.GetType().Name}' on '{comp.gameObject.name}' could not be stripped off the borrowed effect; it will run on the player.");
            }
        }

        private static bool IsPureVfx(Component comp, bool keepMeshes)
        {
            if (comp is Transform || comp is ParticleSystem || comp is ParticleSystemRenderer || comp is Light)
                return true;
            return keepMeshes && (comp is MeshRenderer || comp is MeshFilter);
        }

        public static GameObject BorrowEffect(GameObject source, Transform parent, string cloneName, bool keepMeshes, string label)
        {
            if (source == null || parent == null)
                return null;

            // Cloned under an inactive holder, so the clone's scripts are stripped
            // before any of them can wake.
            GameObject holder = new GameObject("BorrowedEffectHolder");
            holder.SetActive(false);

            GameObject clone = UnityEngine.Object.Instantiate(source, holder.transform);
            clone.name = cloneName;
            StripToVfx(clone, keepMeshes, label);

            clone.transform.SetParent(parent, false);
            UnityEngine.Object.DestroyImmediate(holder);
            clone.SetActive(true);

            // Everything surviving is switched back on, lights before renderers.
            foreach (Light light in clone.GetComponentsInChildren<Light>(true))
                light.enabled = true;

            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = true;
            return clone;
        }

        /// <summary>
        /// The head flame carries the fire design; any existing aura is removed.
        /// </summary>
        public static void EnsureFireAura(Player player, bool enable, ref GameObject aura)
        {
            if (aura == null)
                return;

            UnityEngine.Object.Destroy(aura);
            aura = null;
        }

        /// <summary>
        /// A clone of a torch's fire worn above the skeleton's head.
        /// The clone sits under the player, so it goes with the player.
        /// </summary>
        public class HeadFlame
        {
            // How far above the head bone the flame sits.
            private const float Height = 0.18f;
            private const float Scale = 1.8f;

            private GameObject m_instance;
            private Transform m_headBone;

            public void Apply(Player player, bool enable)
            {
                // Disabled rather than destroyed, so re-enabling does not clone again.
                if (!enable)
                {
                    if (m_instance != null && m_instance.activeSelf)
                        m_instance.SetActive(false);
                    return;
                }

                if (player == null)
                    return;

                if (m_instance == null && !Build(player))
                    return;

                if (!m_instance.activeSelf)
                    m_instance.SetActive(true);

                if (m_headBone != null)
                    m_instance.transform.position = m_headBone.position + Vector3.up * Height;
            }

            private bool Build(Player player)
            {
                Animator animator = player.GetComponentInChildren<Animator>();
                m_headBone = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
                if (m_headBone == null)
                    return false;

                GameObject source = ResolveFlameSource();
                if (source == null)
                    return false;

                m_instance = new GameObject("SkeletonHeadFlameVFX");
                m_instance.transform.SetParent(player.transform, false);
                m_instance.transform.localScale = Vector3.one * Scale;

                // Only fire is taken from the source.
                foreach (ParticleSystem source2 in source.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (!IsFire(source2.gameObject))
                        continue;

                    GameObject clone = BorrowEffect(source2.gameObject, m_instance.transform,
                                                    source2.gameObject.name, false, RaceId);
                    if (clone == null)
                        continue;

                    LogClonedOnce(source2.gameObject);

                    clone.transform.localPosition = Vector3.zero;
                    clone.transform.localRotation = Quaternion.identity;

                    ParticleSystem.MainModule main = clone.GetComponent<ParticleSystem>().main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }

                // Half the range and a softer intensity, so the skull does not out-light
                // a real torch.
                foreach (Light glow in m_instance.GetComponentsInChildren<Light>(true))
                {
                    glow.range = glow.range * 0.5f;
                    glow.intensity = glow.intensity * 0.6f;
                }

                return true;
            }
        }
    }

    /// <summary>
    /// Blocks the local player's skill loss when LowerAllSkills is called with a
    /// factor of zero or less, and logs every call for the local player.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "LowerAllSkills", new Type[] { typeof(float) })]
    public static class Skills_LowerAllSkills_NoLossPatch
    {
        public static bool Prefix(Skills __instance, float factor)
        {
            Player owner = Traverse.Create(__instance).Field<Player>("m_player").Value;
            if (owner == null || owner != Player.m_localPlayer)
                return true;

            // Diagnostic log of each call.
            float rate = ReadWorldRate();
            Logger.LogInfo($"[SkillLoss] LowerAllSkills factor={factor} worldSkillReductionRate={rate} " +
                           $"bloodMagic={owner.GetSkillLevel(Skills.SkillType.BloodMagic):0.##} " +
                           $"-> {(factor <= 0f ? "blocked" : "allowed")}");

            return factor > 0f;
        }

        private static readonly System.Reflection.FieldInfo SkillReductionRateField =
            AccessTools.Field(typeof(Game), "m_skillReductionRate");

        private static float ReadWorldRate() => SkillReductionRateField == null
            ? float.NaN
            : (float)SkillReductionRateField.GetValue(null);
    }
}

/*
 * Picks and spawns a howl or fire-roar sound for a creature form, and drives its howl animation.
 * PlayHowl walks the creature's candidate names through Play, which spawns the first cached prefab
 * that is a root and not in Suspect, and falls back to the creature's BaseAI alerted effects when
 * none qualifies. Howl first tries the animator through TryHowlAnimation, publishes any trigger it
 * fired through FenrirAttackSync so other clients replay it, and adds a spawned sound unless that
 * creature's animation already sounds. One shared logged set makes each diagnostic line print once
 * per key for the life of the process.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /* Every value is a prefab served through PrefabManager.Cache.GetPrefab. A candidate is
       spawned only when it is a root prefab and not marked suspect; otherwise the creature's
       own alerted effects are tried. */
    internal static class FenrirCreatureSound
    {
        /// <summary>
        /// Candidate sound prefabs per creature prefab name, tried in order; a name missing from
        /// the table goes straight to the alerted-effects fallback.
        /// </summary>
        private static readonly Dictionary<string, string[]> Howls = new Dictionary<string, string[]>
        {
            { "Wolf",           new[] { "sfx_wolf_haul", "sfx_wolf_alerted" } },
            { "Ulv",            new[] { "sfx_wolf_haul", "sfx_wolf_alerted" } },
            { "Fenring",        new[] { "sfx_wolf_haul", "sfx_fenring_alerted" } },
            { "Fenring_Cultist", new[] { "sfx_wolf_haul", "sfx_fenring_alerted" } }
        };
        private static readonly string[] FireRoar = { "sfx_fenring_fireclaw" };
        /// <summary>
        /// Names here are never spawned even when they resolve, though Describe still logs them
        /// once with suspect=True.
        /// </summary>
        private static readonly HashSet<string> Suspect = new HashSet<string>
        {
            "sfx_fenring_howl"
        };
        /// <summary>
        /// One set guards every log key: bare prefab names from Play, "howl/&lt;creature&gt;" and
        /// "&lt;creature&gt;-alerted", and the prefixes keep them from colliding.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();
        /// <summary>
        /// Fallback state names, tried on layer 0 in this order, only when no trigger matched.
        /// </summary>
        private static readonly string[] HowlStates = { "C_Hawl", "C_Howl", "Hawl", "Howl", "Taunt" };
        /// <summary>
        /// Creatures whose howl clip carries its own sound; Howl skips the spawned sound for these
        /// only when the animation route succeeded.
        /// </summary>
        private static readonly HashSet<string> HowlAnimationHasSound = new HashSet<string>
        {
            "Wolf"
        };

        public static void PlayHowl(string sourcePrefabName, Vector3 position)
        {
            string[] prefabNames;
            // Play runs only for creatures in the table; if every candidate is missing, suspect or
            // nested, control still reaches the fallback.
            if (Howls.TryGetValue(sourcePrefabName, out prefabNames) && Play(prefabNames, position, sourcePrefabName))
                return;

            PlayAlertedEffects(sourcePrefabName, position);
        }

        public static void PlayFireRoar(Vector3 position)
        {
            // The label only names the log line; the fallback borrows Fenring_Cultist's alerted
            // effects.
            if (!Play(FireRoar, position, "fire roar"))
                PlayAlertedEffects("Fenring_Cultist", position);
        }

        public static void Howl(Animator animator, string creature, Vector3 position)
        {
            string trigger;
            // Three outcomes: a trigger fires the animation and is published; a state plays with
            // trigger left null, so nothing is published; otherwise no animation. Example: a Wolf
            // with a howl trigger gets no extra sound, a Fenring with one still goes through
            // PlayHowl.
            bool viaAnimation = TryHowlAnimation(animator, creature, out trigger);
            if (viaAnimation && trigger != null)
                FenrirAttackSync.Publish(trigger);
            if (!viaAnimation || !HowlAnimationHasSound.Contains(creature))
                PlayHowl(creature, position);
        }

        public static bool TryHowlAnimation(Animator animator, string creature, out string triggerName)
        {
            triggerName = null;
            if (animator == null || animator.runtimeAnimatorController == null)
                return false;

            // Matching is a case-insensitive substring test, so the first trigger in parameter
            // order containing hawl, howl or taunt wins, e.g. attack_taunt.
            foreach (var parameter in animator.parameters)
            {
                if (parameter.type != AnimatorControllerParameterType.Trigger)
                    continue;

                var lowered = parameter.name.ToLower();
                if (lowered.Contains("hawl") || lowered.Contains("howl") || lowered.Contains("taunt"))
                {
                    animator.SetTrigger(parameter.name);
                    triggerName = parameter.name;
                    LogHowlRouteOnce(creature, "trigger '" + parameter.name + "'");
                    return true;
                }
            }

            // A state is entered directly by its hash without any parameter, so there is nothing
            // to publish for other clients.
            foreach (var name in HowlStates)
            {
                var state = Animator.StringToHash(name);
                if (animator.HasState(0, state))
                {
                    animator.Play(state, 0);
                    LogHowlRouteOnce(creature, "state '" + name + "', played directly - local only, no trigger exists to replicate it");
                    return true;
                }
            }

            // Lists every parameter with its type so the log shows why no route matched; like the
            // other routes it prints once per creature.
            var parameters = new List<string>();
            foreach (var parameter in animator.parameters)
                parameters.Add(string.Format("{0}({1})", parameter.name, parameter.type));
            LogHowlRouteOnce(creature, "no howl trigger and no howl state. Parameters: " + string.Join(", ", parameters.ToArray()) +
                ". Run 'dumpanim " + creature + "' for its clip list");

            return false;
        }

        private static void LogHowlRouteOnce(string creature, string route)
        {
            // HashSet.Add returns false for a key already present, which is what limits each
            // message to a single print.
            if (logged.Add("howl/" + creature))
                Jotunn.Logger.LogInfo("[FenrirForm] howl for '" + creature + "': " + route + ".");
        }

        private static bool Play(string[] prefabNames, Vector3 position, string label)
        {
            foreach (var name in prefabNames)
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab == null)
                    continue;

                // Describe runs the first time a name resolves, before the suspect and root
                // checks, so skipped prefabs are described too.
                if (logged.Add(name))
                    Describe(label, name, prefab);

                // A prefab with a parent is a nested child object, not a standalone root; such
                // names fall through to the next candidate.
                if (Suspect.Contains(name) || prefab.transform.parent != null)
                    continue;

                Spawn(prefab, position);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null is ignored; the instance is placed at the position with identity rotation and no
        /// parent.
        /// </summary>
        public static void Spawn(GameObject prefab, Vector3 position)
        {
            if (prefab == null)
                return;

            Object.Instantiate(prefab, position, Quaternion.identity);
        }

        private static void Describe(string label, string name, GameObject prefab)
        {
            // Builds a slash-separated path by walking up the parents, e.g. Root/Child/sfx_name; a
            // root prefab yields just its own name.
            var path = prefab.name;
            for (var parent = prefab.transform.parent; parent != null; parent = parent.parent)
                path = parent.name + "/" + path;

            var carries = new List<string>();
            // Inactive children are included; Transforms are dropped since every object carries
            // one.
            foreach (var component in prefab.GetComponentsInChildren<Component>(true))
                if (component != null && !(component is Transform))
                    carries.Add(component.GetType().Name);

            Jotunn.Logger.LogInfo(string.Format("[FenrirForm] {0}: '{1}' -> '{2}' root={3} ", label, name, path,
                prefab.transform.parent == null) + string.Format("suspect={0} carries=[{1}]",
                Suspect.Contains(name), string.Join(", ", carries.ToArray())));
        }

        private static void PlayAlertedEffects(string sourcePrefabName, Vector3 position)
        {
            var source = PrefabManager.Cache.GetPrefab<GameObject>(sourcePrefabName);
            var baseAI = source != null ? source.GetComponent<BaseAI>() : null;
            // A missing BaseAI, effect list or prefab array, or an empty array, all count as
            // having no fallback sound.
            if (baseAI == null || baseAI.m_alertedEffects == null ||
                baseAI.m_alertedEffects.m_effectPrefabs == null || baseAI.m_alertedEffects.m_effectPrefabs.Length == 0)
            {
                // This warning shares its key with the message below, so whichever runs first is
                // the only one ever logged for that creature.
                if (logged.Add(sourcePrefabName + "-alerted"))
                    Jotunn.Logger.LogWarning("[FenrirForm] No sound for '" + sourcePrefabName +
                        "': nothing from its table was playable and its BaseAI.m_alertedEffects is empty.");
                return;
            }

            baseAI.m_alertedEffects.Create(position, Quaternion.identity);
            if (logged.Add(sourcePrefabName + "-alerted"))
                Jotunn.Logger.LogWarning("[FenrirForm] '" + sourcePrefabName + "': fell through to BaseAI.m_alertedEffects " +
                    string.Format("({0} effect(s)). This route has been ", baseAI.m_alertedEffects.m_effectPrefabs.Length) +
                    "silent before - if you hear nothing, that is why.");
        }
    }
}

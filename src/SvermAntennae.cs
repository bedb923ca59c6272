/*
 * Lights living characters near the local insect player with point lights coloured by kind. Tick
 * gates on race, life and the unlocked antennae, clearing all lights when any check fails, and
 * otherwise sweeps once per AntennaeInterval. Each sweep recolours existing lights, adds lights
 * for newcomers in range and removes lights whose character has left range or is gone; the lights
 * dictionary is the only record of what is lit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Sensory antennae: a coloured point light on every living character
    /// around the local player, coloured by what that character is.
    /// </summary>
    public static class SvermAntennae
    {
        private const string LightName = "SvermAntennaeLight";

        private static float nextSweep;

        public static void Tick(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !SvermVisuals.IsSvermPlayer(player) ||
                player.IsDead() || !SvermProgression.Current.SensoryAntennae)
            {
                ClearAll();
                return;
            }

            // Throttle: nextSweep is static, so one sweep runs per interval however often Tick is
            // called.
            if (Time.time < nextSweep) return;
            nextSweep = Time.time + SvermConfig.AntennaeInterval;
            Sweep(player);
        }

        private static void Sweep(Player player)
        {
            Vector3 center = player.transform.position;
            float radius = SvermConfig.AntennaeRadius;
            var lit = new HashSet<Character>();

            foreach (var candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == player || candidate.IsDead()) continue;
                if (Vector3.Distance(candidate.transform.position, center) > radius) continue;
                lit.Add(candidate);

                Color want = ColourFor(player, candidate);
                // A holder destroyed elsewhere fails the null check and is rebuilt below.
                if (lights.TryGetValue(candidate, out var holder) && holder != null)
                {
                    var light = holder.GetComponent<Light>();
                    if (light != null && light.color != want) light.color = want;
                    continue;
                }

                lights[candidate] = BuildLight(candidate, want);
            }

            // Drop lights for gone or out-of-range characters. We collect before
            // destroying so we never mutate the dictionary mid-enumeration.
            stale.Clear();
            foreach (var pair in lights)
                if (pair.Key == null || !lit.Contains(pair.Key)) stale.Add(pair.Key);
            foreach (var character in stale)
            {
                if (lights.TryGetValue(character, out var holder) && holder != null) UnityEngine.Object.Destroy(holder);
                lights.Remove(character);
            }
        }

        private static Color ColourFor(Player player, Character c)
        {
            // Order decides: a tamed character gets kin colour even if it is an invertebrate, and
            // an invertebrate gets its colour even when hostile; the passive colour covers the
            // rest.
            if (c.IsTamed()) return SvermConfig.AntennaeKinColor;
            if (IsInvertebrate(c)) return SvermConfig.AntennaeInvertebrateColor;
            if (BaseAI.IsEnemy(player, c)) return SvermConfig.AntennaeHostileColor;
            return SvermConfig.AntennaePassiveColor;
        }

        // Invertebrates get their own colour; Bonemass is not counted among them.
        private static bool IsInvertebrate(Character c)
        {
            string name = c.gameObject.name.ToLowerInvariant();
            if (name.Contains("bonemass")) return false;
            // Substring matching on the lower-cased object name, so names such as "Leech(Clone)"
            // still match.
            return name.Contains("blob") || name.Contains("leech") || name.Contains("tick") ||
                   name.Contains("deathsquito") || name.Contains("gjall") || name.Contains("seeker");
        }

        // The light is parented to the character, so it follows them without any
        // per-frame position sync and is destroyed along with them.
        private static GameObject BuildLight(Character c, Color colour)
        {
            var holder = new GameObject(LightName);
            // World position is kept on parenting, then set to the character's centre point, so
            // the light sits at the body's middle.
            holder.transform.SetParent(c.transform);
            holder.transform.position = c.GetCenterPoint();
            var light = holder.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = SvermConfig.AntennaeLightRange;
            light.intensity = SvermConfig.AntennaeLightIntensity;
            light.shadows = LightShadows.None;
            return holder;
        }

        public static void ClearAll()
        {
            // Returns early when empty, since Tick calls this every frame while disabled.
            if (lights.Count == 0) return;
            foreach (var pair in lights)
                if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value);
            lights.Clear();
        }

        private static readonly Dictionary<Character, GameObject> lights = new Dictionary<Character, GameObject>();
        /// <summary>
        /// Reused each sweep to collect entries to remove.
        /// </summary>
        private static readonly List<Character> stale = new List<Character>();
    }
}

/*
 * Gives the local player a periodic sense of nearby living, untamed creatures by hanging a green
 * point light on each one within a radius. Tick is meant to be called every frame, but a shared
 * countdown makes it scan only once per configured refresh interval. A static dictionary remembers
 * which character owns which light, so each light is made once and destroyed when its character
 * dies, is tamed or leaves range. Clear destroys every light and zeroes the countdown.
 */
using System;
using System.Collections.Generic;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    public static class HunterSenses
    {
        /// <summary>
        /// Seconds left until the next scan; starting at zero means the very first Tick scans at
        /// once.
        /// </summary>
        private static float timer = 0f;
        /// <summary>
        /// Keyed by character so a creature that stays in range keeps one light across scans
        /// instead of gaining another each refresh.
        /// </summary>
        private static readonly Dictionary<Character, GameObject> lights = new();

        public static void Tick(float radius, Action<Character> onSensed = null)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            timer -= Time.deltaTime;
            // The scan runs only once the countdown reaches zero or below, and it is then reset to
            // the full interval.
            if (timer > 0f) return;
            timer = AswidConfig.SensesRefreshInterval.Value;

            Vector3 playerPos = player.transform.position;
            // Characters sensed on this scan; any light whose owner is not in this set is removed
            // after the loop.
            HashSet<Character> senses = new HashSet<Character>();

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == player) continue;
                if (character.IsDead() || character.IsTamed()) continue;
                if (Vector3.Distance(character.transform.position, playerPos) > radius) continue;

                try
                {
                    senses.Add(character);
                    // Runs for every sensed character on every scan, not only for those that get a
                    // new light.
                    onSensed?.Invoke(character);

                    if (!lights.ContainsKey(character))
                    {
                        GameObject lightObject = new GameObject("AswidSensesLight");
                        lightObject.transform.SetParent(character.transform);
                        // Parented first and then placed at the creature's centre point, so the
                        // light moves with the creature afterwards.
                        lightObject.transform.position = character.GetCenterPoint();

                        Light light = lightObject.AddComponent<Light>();
                        light.type = LightType.Point;
                        light.color = Color.green;
                        light.range = AswidConfig.SensesLightRange.Value;
                        light.intensity = AswidConfig.SensesLightIntensity.Value;
                        light.shadows = LightShadows.None;
                        lights[character] = lightObject;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[Senses] Error processing mob {character.name}: {ex}");
                }
            }

            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            List<Character> toRemove = new List<Character>();
            foreach (var kvp in lights)
            {
                // A destroyed character compares equal to null through Unity's overload, so its
                // light is cleaned up here too.
                if (kvp.Key == null || kvp.Key.IsDead() || !senses.Contains(kvp.Key))
                {
                    if (kvp.Value != null) UnityEngine.Object.Destroy(kvp.Value);
                    toRemove.Add(kvp.Key);
                }
            }
            foreach (var key in toRemove) lights.Remove(key);
        }

        public static void Clear()
        {
            if (lights.Count == 0) return;
            foreach (var kvp in lights)
            {
                if (kvp.Value != null) UnityEngine.Object.Destroy(kvp.Value);
            }
            lights.Clear();
            // With the countdown at zero, the next Tick scans straight away instead of waiting out
            // the old interval.
            timer = 0f;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Sverm sensory antennae: creatures within the antennae radius glow faintly and colour-code by standing to the player.
/// </summary>
public static class SvermAntennae
{
    private const string LightName = "SvermAntennaeLight";

    private static readonly Dictionary<Character, GameObject> lights = new();
    private static readonly List<Character> stale = new();
    private static float nextSweep;

    public static void Tick(Player player)
    {
        // only for the living Sverm player, and only while their broodchamber has grown Antennae
        if (player == null || player != Player.m_localPlayer || !SvermVisuals.IsSvermPlayer(player) || player.IsDead() || !SvermProgression.Current.SensoryAntennae)
        {
            ClearAll();
            return;
        }

        // nextSweep is the time the next sweep is due, not a duration
        if (Time.time < nextSweep) return;
        nextSweep = Time.time + SvermConfig.AntennaeInterval;
        Sweep(player);
    }

    /// <summary>Sweeps within AntennaeRadius: glows new creatures, recolours present ones, removes departed.</summary>
    private static void Sweep(Player player)
    {
        Vector3 at = player.transform.position;
        float radius = SvermConfig.AntennaeRadius;
        HashSet<Character> within = new();

        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character == player || character.IsDead()) continue;
            if (Vector3.Distance(character.transform.position, at) > radius) continue;
            within.Add(character);

            Color colour = ColourFor(player, character);
            if (lights.TryGetValue(character, out GameObject existing) && existing != null)
            {
                // already lit; just recolour if standing changed
                Light light = existing.GetComponent<Light>();
                if (light != null && light.color != colour) light.color = colour;
            }
            else
            {
                lights[character] = BuildLight(character, colour);
            }
        }

        // the ones that have drifted off, or died since the last sweep
        stale.Clear();
        foreach (var pair in lights)
            if (pair.Key == null || !within.Contains(pair.Key)) stale.Add(pair.Key);
        foreach (Character character in stale)
        {
            if (lights.TryGetValue(character, out GameObject existing) && existing != null) Object.Destroy(existing);
            lights.Remove(character);
        }
    }

    private static Color ColourFor(Player player, Character c)
    {
        if (c.IsTamed()) return SvermConfig.AntennaeKinColor;
        if (IsInvertebrate(c)) return SvermConfig.AntennaeInvertebrateColor;
        if (BaseAI.IsEnemy(player, c)) return SvermConfig.AntennaeHostileColor;
        return SvermConfig.AntennaePassiveColor;
    }

    /// <summary>No clean "is this an arthropod" hook in Valheim; this names the ones that qualify.</summary>
    private static bool IsInvertebrate(Character c)
    {
        string name = c.gameObject.name.ToLowerInvariant();
        // the Bonemass is a boss - deliberately left out
        if (name.Contains("bonemass")) return false;
        return name.Contains("blob") || name.Contains("leech") || name.Contains("tick") || name.Contains("deathsquito") || name.Contains("gjall") || name.Contains("seeker");
    }

    private static GameObject BuildLight(Character c, Color colour)
    {
        GameObject go = new GameObject(LightName);
        go.transform.SetParent(c.transform);
        go.transform.position = c.GetCenterPoint();
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = colour;
        light.range = SvermConfig.AntennaeLightRange;
        light.intensity = SvermConfig.AntennaeLightIntensity;
        light.shadows = LightShadows.None; // this is a lot of lights at once
        return go;
    }

    /// <summary>Tears the whole thing down. Called when you un-transform.</summary>
    public static void ClearAll()
    {
        if (lights.Count == 0) return;
        foreach (var pair in lights)
            if (pair.Value != null) Object.Destroy(pair.Value);
        lights.Clear();
    }
}

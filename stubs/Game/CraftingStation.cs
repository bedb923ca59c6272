// Stand-in for the game's own assembly: CraftingStation (a workbench-like station and the build range around it).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    internal static void ForgetAll()
    {
        m_allStations.Clear();
    }

    // A station of that name whose build range holds the point.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation closest = null;
        float best = range;
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || station.m_name != name)
            {
                continue;
            }
            float distance = Vector3.Distance(station.transform.position, point);
            if (distance <= best)
            {
                best = distance;
                closest = station;
            }
        }
        return closest;
    }

    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    /// <summary>
    /// Always false here, where the game's station opens the crafting menu for the player who uses
    /// it.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

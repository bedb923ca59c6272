// Stand-in for the game's own assembly: Location (a placed location and the area it owns).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    internal static void ForgetAll()
    {
        s_allLocations.Clear();
    }

    public float GetMaxRadius()
    {
        return Mathf.Max(m_exteriorRadius, m_interiorRadius);
    }

    // The location whose area holds the point.
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && Vector3.Distance(point, location.transform.position) <= location.GetMaxRadius())
            {
                return location;
            }
        }
        return null;
    }
}

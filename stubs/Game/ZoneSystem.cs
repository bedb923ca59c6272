// Stand-in for the game's own assembly: ZoneSystem. A flat world: ground heights, water level, global keys, locations.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name);
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name);
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(name);
    }

    public List<string> GetGlobalKeys()
    {
        return new List<string>(m_globalKeys);
    }

    public float GetGroundHeight(Vector3 p)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : WorldGenerator.FlatHeight;
    }

    /// <summary>
    /// This is the same as the ground height here. The game's GetSolidHeight also counts solid
    /// objects above the ground, such as built pieces.
    /// </summary>
    public float GetSolidHeight(Vector3 p)
    {
        return GetGroundHeight(p);
    }

    internal void AddLocation(string name, Vector3 position)
    {
        m_locationInstances.Add(new LocationInstance { m_name = name, m_position = position });
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default(LocationInstance);
        bool found = false;
        float best = float.PositiveInfinity;
        foreach (LocationInstance location in m_locationInstances)
        {
            if (location.m_name != name)
            {
                continue;
            }
            float distance = Vector3.Distance(point, location.m_position);
            if (distance < best)
            {
                best = distance;
                closest = location;
                found = true;
            }
        }
        return found;
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance location in m_locationInstances)
        {
            if (location.m_name == name)
            {
                pos = location.m_position;
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }
}

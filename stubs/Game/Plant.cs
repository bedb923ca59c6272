// Stand-in for the game's own assembly: Plant (a sapling that grows into one of its grown prefabs).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotCultivated,
        WrongBiome,
        NoSpace,
        TooWet
    }

    public string m_name = "Plant";
    public GameObject[] m_grownPrefabs = new GameObject[0];

    public Status GetStatus()
    {
        return Status.Healthy;
    }

    // Replaces the sapling with a grown prefab.
    public void Grow()
    {
        if (m_grownPrefabs != null && m_grownPrefabs.Length > 0)
        {
            GameObject grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
            if (grown != null)
            {
                UnityEngine.Object.Instantiate(grown, transform.position, transform.rotation);
            }
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

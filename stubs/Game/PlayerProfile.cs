// Stand-in for the game's own assembly: PlayerProfile (spawn points and the saved look).
using System;
using UnityEngine;

public partial class PlayerProfile
{
    public static Vector3 m_originalSpawnPoint = new Vector3(0f, WorldGenerator.FlatHeight, 0f);

    private string m_hairItem = "";
    private string m_beardItem = "";

    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint;

    public bool HaveCustomSpawnPoint()
    {
        return m_haveCustomSpawnPoint;
    }

    public Vector3 GetCustomSpawnPoint()
    {
        return m_customSpawnPoint;
    }

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_haveCustomSpawnPoint = true;
        m_customSpawnPoint = point;
    }

    public void ClearCustomSpawnPoint()
    {
        m_haveCustomSpawnPoint = false;
    }
}

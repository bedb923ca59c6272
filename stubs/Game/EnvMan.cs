// Stand-in for the game's own assembly: EnvMan. Day and night follow the world time, or a time of day set through m_debugTime.
using System;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_dayLengthSec = 1800f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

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

    // 0 and 1 are midnight, 0.5 is noon.
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay)
        {
            return Mathf.Repeat(m_debugTime, 1f);
        }
        double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        double length = m_dayLengthSec > 0f ? m_dayLengthSec : 1800.0;
        return (float)(seconds % length / length);
    }

    public static bool IsDay()
    {
        if (instance == null)
        {
            return true;
        }
        float fraction = instance.GetDayFraction();
        return fraction >= 0.25f && fraction <= 0.75f;
    }

    public static bool IsNight()
    {
        return !IsDay();
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        Player player = Player.m_localPlayer;
        if (WorldGenerator.instance != null && player != null)
        {
            return WorldGenerator.instance.GetBiome(player.transform.position);
        }
        return Heightmap.Biome.Meadows;
    }
}

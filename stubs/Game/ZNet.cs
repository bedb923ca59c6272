// Stand-in for the game's own assembly: ZNet. One local peer that is also the server; time runs with the frames.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // The one peer's id, also the ZDO session id.
    internal const long LocalUID = 100000001L;

    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();

    // World time in seconds; starts in the morning of the first day.
    private double m_netTime = 540.0;

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null)
        {
            new ZDOMan(LocalUID);
        }
        if (ZRoutedRpc.instance == null)
        {
            ZRoutedRpc.instance = new ZRoutedRpc();
        }
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public DateTime GetTime()
    {
        return new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks);
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public bool IsServer()
    {
        return true;
    }
}

// Stand-in for the game's own assembly: RandEventSystem. Keeps the raid list and works out from the players' data where a raid may start; no raid starts by itself.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    // Each player's position with the events possible for that player.
    private readonly List<KeyValuePair<Vector3, HashSet<string>>> m_playerEventData = new List<KeyValuePair<Vector3, HashSet<string>>>();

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

    // Rebuilds the per-player data from what the players published (here: the local player).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPlayerEventData()
    {
        m_playerEventData.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null)
        {
            return;
        }
        RetrievePlayerEventData(ZNet.instance.m_serverSyncedPlayerData, player.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RetrievePlayerEventData(Dictionary<string, string> playerData, Vector3 position)
    {
        if (playerData == null)
        {
            return false;
        }
        HashSet<string> possible = new HashSet<string>();
        if (playerData.TryGetValue("possibleEvents", out string events) && !string.IsNullOrEmpty(events))
        {
            possible.UnionWith(events.Split(','));
        }
        m_playerEventData.Add(new KeyValuePair<Vector3, HashSet<string>>(position, possible));
        return true;
    }

    // The positions of the players for whom this event is possible.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Vector3> GetValidEventPoints(RandomEvent ev)
    {
        List<Vector3> points = new List<Vector3>();
        foreach (KeyValuePair<Vector3, HashSet<string>> entry in m_playerEventData)
        {
            if (ev != null && entry.Value.Contains(ev.m_name))
            {
                points.Add(entry.Key);
            }
        }
        return points;
    }
}

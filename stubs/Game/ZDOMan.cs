// Stand-in for the game's own assembly: ZDOMan, the local registry of every ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID()
    {
        return instance != null ? instance.m_sessionID : 0L;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        // The ZDO is removed and invalidated at once, whether or not this peer owns it. The game's
        // DestroyZDO acts only for the owner and also tells the other peers.
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }

    // Appends the ZDOs of that prefab to the list; true once the walk is complete (one page holds all).
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index > 0)
        {
            return true;
        }
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == hash)
            {
                zdos.Add(zdo);
            }
        }
        index++;
        return true;
    }
}

// Stand-in for the game's own assembly: ZNetScene, the registry of network prefabs (by name and by hash) and of live instances.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            AddNamed(prefab);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        RemoveObjects();
    }

    private void AddNamed(GameObject prefab)
    {
        if (prefab != null)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    // Prefabs added to m_prefabs after Awake are found too.
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        foreach (GameObject candidate in m_prefabs)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                m_namedPrefabs[hash] = candidate;
                return candidate;
            }
        }
        return null;
    }

    public List<string> GetPrefabNames()
    {
        List<string> names = new List<string>();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                names.Add(prefab.name);
            }
        }
        return names;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null ? FindInstance(zdo) : null;
    }

    public GameObject FindInstance(ZDO zdo)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null)
        {
            return view.gameObject;
        }
        return null;
    }

    // Destroys the object and its ZDO.
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null)
        {
            ZDO zdo = view.GetZDO();
            if (zdo != null)
            {
                m_instances.Remove(zdo);
                view.ResetZDO();
                // The ZDO is destroyed here whether or not this peer owns it. The game's ZNetScene
                // destroys it only when this peer is the owner.
                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
        }
        UnityEngine.Object.Destroy(go);
    }

    // Drops the entries whose objects are gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects()
    {
        List<ZDO> gone = null;
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value == null)
            {
                if (gone == null)
                {
                    gone = new List<ZDO>();
                }
                gone.Add(pair.Key);
            }
        }
        if (gone != null)
        {
            foreach (ZDO zdo in gone)
            {
                m_instances.Remove(zdo);
            }
        }
    }
}

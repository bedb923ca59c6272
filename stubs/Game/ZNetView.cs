// Stand-in for the game's own assembly: ZNetView. Gives its object a ZDO and dispatches its RPCs locally by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    // A ZDO is made for every view that wakes while the world runs.
    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }

        // Every waking view gets a new ZDO here. When the scene is creating the object for an
        // existing ZDO, the game reuses that ZDO instead. m_distant is also not copied onto the
        // ZDO here, as the game does.
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
        zdo.Persistent = m_persistent;
        zdo.Type = m_type;
        zdo.SetRotation(transform.rotation);
        m_zdo = zdo;
        zdo.m_view = this;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && m_zdo.m_view == this)
        {
            m_zdo.GetPosition();
            m_zdo.GetRotation();
            m_zdo.m_view = null;
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    internal void ResetZDO()
    {
        if (m_zdo != null && m_zdo.m_view == this)
        {
            m_zdo.m_view = null;
        }
        m_zdo = null;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void Register(string name, Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name] = f; }

    public void Unregister(string name)
    {
        m_functions.Remove(name);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(Everybody, method, parameters);
    }

    // Every peer is this one, so the call runs here at once. Unknown names are ignored.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null)
        {
            return;
        }
        if (m_functions.TryGetValue(method, out Delegate f))
        {
            RpcDispatch.Invoke(f, ZDOMan.GetSessionID(), parameters);
        }
    }
}

// Stand-in for the game's own assembly: ZDO, a typed key-value store for one networked object.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_persistent;
    private ObjectType m_type;
    private bool m_valid = true;

    // The view that holds this ZDO while its object is loaded; its transform gives the position.
    internal ZNetView m_view;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO()
    {
    }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool Persistent
    {
        get { return m_persistent; }
        set { m_persistent = value; }
    }

    public ObjectType Type
    {
        get { return m_type; }
        set { m_type = value; }
    }

    public bool IsValid()
    {
        return m_valid;
    }

    internal void Invalidate()
    {
        m_valid = false;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    /// <summary>
    /// Sets the owner without raising the owner revision, which the game's ZDO does on a change.
    /// </summary>
    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public Vector3 GetPosition()
    {
        if (m_view != null)
        {
            // Reads the view's transform; the game's ZDO just returns its stored position.
            m_position = m_view.transform.position;
        }
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        // Only the field changes here; the game also moves the ZDO to its new sector.
        m_position = pos;
    }

    public Quaternion GetRotation()
    {
        if (m_view != null)
        {
            m_rotation = m_view.transform.rotation;
        }
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name)
    {
        return new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    }

    // Setters, by name and by hash.
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID id) { Set(GetHashZDOID(name), id); }

    /// <summary>
    /// Stores the value without raising the data revision, so unlike the game's ZDO nothing marks
    /// the change for sending.
    /// </summary>
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; }
    public void Set(int hash, int value) { m_ints[hash] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; }
    public void Set(int hash, string value) { m_strings[hash] = value; }
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; }

    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        m_longs[hashes.Key] = id.UserID;
        m_longs[hashes.Value] = id.ID;
    }

    // Getters, by name and by hash, with an optional default.
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return GetZDOID(GetHashZDOID(name)); }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue)
    {
        return m_vec3.TryGetValue(hash, out Vector3 value) ? value : defaultValue;
    }

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue)
    {
        return m_quats.TryGetValue(hash, out Quaternion value) ? value : defaultValue;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return m_byteArrays.TryGetValue(hash, out byte[] value) ? value : defaultValue;
    }

    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long user = GetLong(hashes.Key, 0L);
        uint id = (uint)GetLong(hashes.Value, 0L);
        return user == 0L && id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    public override string ToString()
    {
        return "ZDO " + m_uid;
    }
}

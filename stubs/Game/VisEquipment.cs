// Stand-in for the game's own assembly: VisEquipment (what a character visibly wears; nothing is drawn).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public bool m_isPlayer;
    public PlayerModel[] m_models = new PlayerModel[0];
    public Transform m_rightHand;
    public Transform m_helmet;

    public GameObject m_visual;
    public ZNetView m_nview;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public int m_currentHairItemHash;
    public int m_currentBeardItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public string m_hairItem = "";
    public string m_beardItem = "";
    public GameObject m_hairItemInstance;
    public GameObject m_beardItemInstance;
    public GameObject m_helmetItemInstance;
    public List<GameObject> m_hairItemInstances = new List<GameObject>();
    public List<GameObject> m_beardItemInstances = new List<GameObject>();
    public List<GameObject> m_chestItemInstances = new List<GameObject>();
    public List<GameObject> m_legItemInstances = new List<GameObject>();
    public List<GameObject> m_shoulderItemInstances = new List<GameObject>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_visual == null && transform.childCount > 0)
        {
            m_visual = transform.GetChild(0).gameObject;
        }
    }

    public void Update()
    {
        UpdateVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        UpdateColors();
    }

    /// <summary>
    /// This is empty here; the game sets the skin and hair colors on the body model's material.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateColors()
    {
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
    }

    public void SetHairItem(int hash)
    {
        SetHairEquipped(hash);
    }

    public void SetBeardItem(int hash)
    {
        SetBeardEquipped(hash);
    }

    // The worn helmet's model on the helmet joint, as hair and beard are.
    public void SetHelmetItem(int hash)
    {
        if (m_currentHelmetItemHash == hash)
        {
            return;
        }
        m_currentHelmetItemHash = hash;
        if (m_helmetItemInstance != null)
        {
            Destroy(m_helmetItemInstance);
            m_helmetItemInstance = null;
        }
        if (hash != 0)
        {
            m_helmetItemInstance = AttachItem(hash, 0, m_helmet);
        }
    }

    /// <summary>
    /// Only the hash is kept; unlike the game, this stub never attaches a chest model.
    /// </summary>
    public void SetChestItem(int hash)
    {
        m_currentChestItemHash = hash;
    }

    public void SetLegItem(int hash)
    {
        m_currentLegItemHash = hash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetHairEquipped(int hash)
    {
        if (m_currentHairItemHash == hash)
        {
            return false;
        }
        m_currentHairItemHash = hash;
        if (m_hairItemInstance != null)
        {
            Destroy(m_hairItemInstance);
            m_hairItemInstance = null;
        }
        if (hash != 0)
        {
            m_hairItemInstance = AttachItem(hash, 0, m_helmet);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetBeardEquipped(int hash)
    {
        if (m_currentBeardItemHash == hash)
        {
            return false;
        }
        m_currentBeardItemHash = hash;
        if (m_beardItemInstance != null)
        {
            Destroy(m_beardItemInstance);
            m_beardItemInstance = null;
        }
        if (hash != 0)
        {
            m_beardItemInstance = AttachItem(hash, 0, m_helmet);
        }
        return true;
    }

    // Puts a copy of the item's model (its "attach" child, else the whole prefab) on the joint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null)
        {
            return null;
        }
        Transform attach = prefab.transform.Find("attach");
        GameObject source = attach != null ? attach.gameObject : prefab;
        GameObject instance = UnityEngine.Object.Instantiate(source);
        instance.SetActive(true);
        if (joint != null)
        {
            instance.transform.SetParent(joint, false);
        }
        return instance;
    }
}

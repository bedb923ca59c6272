// Stand-in for the game's own assembly: Smelter. Ore queued and fuel added by RPC; one product per m_secPerProduct while fuelled.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public Windmill m_windmill;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public GameObject m_haveFuelObject;
    public GameObject m_haveOreObject;
    public GameObject m_noOreObject;
    public Animator[] m_animators = new Animator[0];
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
    public SmokeSpawner m_smokeSpawner;

    // Nothing blocks the sky in this world, so a roof is always found.
    private bool m_haveRoof = true;

    private ZNetView m_nview;
    /// <summary>
    /// Here the queue and fuel live only in these fields, so they end with the object. The game's
    /// Smelter stores them in its ZDO, which carries them across saves and to other clients.
    /// </summary>
    private readonly List<string> m_queue = new List<string>();
    private float m_fuel;
    private float m_progress;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null)
        {
            m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        }
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        if (m_queue.Count == 0 || (m_requiresRoof && !m_haveRoof))
        {
            return;
        }
        if (m_fuelItem != null && m_fuel < m_fuelPerProduct)
        {
            return;
        }
        m_progress += Time.deltaTime;
        if (m_progress < m_secPerProduct)
        {
            return;
        }
        m_progress = 0f;
        string ore = m_queue[0];
        m_queue.RemoveAt(0);
        if (m_fuelItem != null)
        {
            m_fuel -= m_fuelPerProduct;
        }
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion != null && conversion.m_to != null)
        {
            Transform point = m_outputPoint != null ? m_outputPoint : transform;
            UnityEngine.Object.Instantiate(conversion.m_to.gameObject, point.position, point.rotation);
        }
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    private bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    private int GetQueueSize()
    {
        return m_queue.Count;
    }

    private float GetFuel()
    {
        return m_fuel;
    }

    private void RPC_AddOre(long sender, string name, bool fromPlayer)
    {
        if (IsItemAllowed(name) && m_queue.Count < m_maxOre)
        {
            m_queue.Add(name);
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_fuel < m_maxFuel)
        {
            m_fuel += 1f;
        }
    }
}

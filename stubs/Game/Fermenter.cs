// Stand-in for the game's own assembly: Fermenter. One brew at a time, timed on world time; tapped by RPC.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public GameObject m_topObject;
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public Transform m_outputPoint;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();

    private ZNetView m_nview;
    private int m_content;
    private double m_startTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null)
        {
            m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_Tap", RPC_Tap);
        }
    }

    private static double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    private int GetContent()
    {
        return m_content;
    }

    // Seconds the current brew has fermented; -1 when empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private double GetFermentationTime()
    {
        if (m_content == 0)
        {
            return -1.0;
        }
        return Now() - m_startTime;
    }

    private Status GetStatus()
    {
        if (m_content == 0)
        {
            return Status.Empty;
        }
        // This never returns Exposed, unlike the game's fermenter, which reports Exposed when it
        // stands uncovered.
        return GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private ItemConversion GetConversion(int itemHash)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name.GetStableHashCode() == itemHash)
            {
                return conversion;
            }
        }
        return null;
    }

    private bool IsItemAllowed(int itemHash)
    {
        return GetConversion(itemHash) != null;
    }

    private void RPC_AddItem(long sender, int itemHash, bool fromPlayer)
    {
        if (m_content != 0 || !IsItemAllowed(itemHash))
        {
            return;
        }
        m_content = itemHash;
        m_startTime = Now();
    }

    private void RPC_Tap(long sender)
    {
        if (GetStatus() != Status.Ready)
        {
            return;
        }
        ItemConversion conversion = GetConversion(m_content);
        m_content = 0;
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        Transform point = m_outputPoint != null ? m_outputPoint : transform;
        for (int i = 0; i < conversion.m_producedItems; i++)
        {
            UnityEngine.Object.Instantiate(conversion.m_to.gameObject, point.position, point.rotation);
        }
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetStatus() + ")";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Ready)
        {
            return false;
        }
        // The game's fermenter invokes the tap through its net view, and when empty adds an
        // allowed item from the inventory; this stub only taps locally.
        RPC_Tap(ZDOMan.GetSessionID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // This always returns false, while the game's fermenter adds an allowed item offered while
        // it is empty.
        return false;
    }
}

// Stand-in for the game's own assembly: Piece (a buildable piece, its cost and its creator).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Max,
        All = 100
    }

    // Usage tags; the bit values are this stand-in's own.
    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        OnlyOnSite = 1,
        OnlyInBuildingRange = 2
    }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // The amount for that quality level: level 1 costs m_amount, higher levels m_amountPerLevel each.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
            {
                return m_amount;
            }
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    private static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public int m_comfort;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_canBeRemoved = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_allowedInDungeons;
    public bool m_repairPiece;

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        }
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    internal static void ForgetAll()
    {
        s_allPieces.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator);
        }
        return m_creator;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    // Puts the recoverable cost back into the world as item drops beside the piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        if (m_resources == null)
        {
            return;
        }
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover)
            {
                continue;
            }
            // The whole m_amount comes back in one drop here; the game returns a third, at least
            // 1, for pieces no player placed, and splits drops by stack size.
            int amount = req.m_amount;
            if (amount <= 0)
            {
                continue;
            }
            GameObject drop = UnityEngine.Object.Instantiate(req.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                itemDrop.m_itemData.m_stack = amount;
            }
        }
    }
}

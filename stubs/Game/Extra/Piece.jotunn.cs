// Stand-in for the game's own assembly: Piece members the Jotunn stand-in needs (until the owner's are on main).
using UnityEngine;

public partial class Piece
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    public enum PieceCategory
    {
        Misc,
        Crafting
    }

    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

// Stand-in for the game's own assembly: ItemDrop members the Jotunn stand-in needs (until the owner's are on main).
public partial class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();

        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public PieceTable m_buildPieces;
        }
    }
}

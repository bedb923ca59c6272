// Stand-in for the game's own assembly: ItemDrop.ItemData, declared by the ui helper until the owner's version lands.
public partial class ItemDrop
{
    public partial class ItemData
    {
    }
}

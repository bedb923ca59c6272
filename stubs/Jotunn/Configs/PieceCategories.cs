// Stand-in for the Jotunn mod library: PieceCategories (names of the vanilla build categories).
namespace Jotunn.Configs
{
    public static partial class PieceCategories
    {
        public const string Misc = "Misc";
        public const string Crafting = "Crafting";
    }
}

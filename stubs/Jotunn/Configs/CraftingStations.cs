// Stand-in for the Jotunn mod library: CraftingStations (prefab names of the vanilla crafting stations).
namespace Jotunn.Configs
{
    public static partial class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string Stonecutter = "piece_stonecutter";
        public const string MeadKetill = "piece_MeadCauldron";
    }
}

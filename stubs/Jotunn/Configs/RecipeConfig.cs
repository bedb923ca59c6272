// Stand-in for the Jotunn mod library: RecipeConfig.
namespace Jotunn.Configs
{
    public partial class RecipeConfig
    {
        public string Item;
        public int Amount = 1;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

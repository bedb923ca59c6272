// Stand-in for the Jotunn mod library: PieceConfig.
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

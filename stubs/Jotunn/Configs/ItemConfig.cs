// Stand-in for the Jotunn mod library: ItemConfig.
namespace Jotunn.Configs
{
    public partial class ItemConfig
    {
        public string Name;
        public string Description;
    }
}

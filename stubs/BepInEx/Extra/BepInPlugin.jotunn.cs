// Stand-in for the BepInEx plugin loader: BepInPlugin.GUID for the Jotunn stand-in (until the owner's is on main).
namespace BepInEx
{
    public sealed partial class BepInPlugin
    {
        public string GUID { get; }
    }
}

// Stand-in for the Unity engine: MaterialPropertyBlock (the game stand-in's MaterialMan needs it until the owner's is on main).
namespace UnityEngine
{
    public partial class MaterialPropertyBlock
    {
    }
}

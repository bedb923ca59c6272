// Stand-in for the Unity engine: Font (for the Jotunn stand-in, until the owner's is on main).
namespace UnityEngine
{
    public partial class Font : Object
    {
    }
}

// Stand-in for the Unity engine: Cloth.
namespace UnityEngine
{
    public partial class Cloth : Component
    {
    }
}

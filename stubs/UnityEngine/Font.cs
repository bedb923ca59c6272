// Stand-in for the Unity engine: Font.
namespace UnityEngine
{
    public partial class Font : Object
    {
    }
}

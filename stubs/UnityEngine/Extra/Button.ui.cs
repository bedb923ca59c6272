// Stand-in for the Unity engine: Button, declared by the ui helper until the owner's version lands.
namespace UnityEngine.UI
{
    public partial class Button
    {
    }
}

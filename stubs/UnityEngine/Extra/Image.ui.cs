// Stand-in for the Unity engine: Image.sprite, declared by the ui helper until the owner's version lands.
namespace UnityEngine.UI
{
    public partial class Image
    {
        public Sprite sprite;
    }
}

// Stand-in for the Unity engine: Image.
namespace UnityEngine.UI
{
    public partial class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        /// <summary>
        /// Only stored here; Unity's setter also marks the image for redraw.
        /// </summary>
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
}

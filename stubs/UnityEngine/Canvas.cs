// Stand-in for the Unity engine: Canvas.
namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
    }
}

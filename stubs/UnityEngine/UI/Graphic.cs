// Stand-in for the Unity engine: Graphic.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // As in the engine, a graphic lives on a RectTransform.
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }
}

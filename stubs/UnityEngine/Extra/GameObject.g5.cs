// Stand-in for the Unity engine: GameObject, the mark of a holder that stands for the asset store.
namespace UnityEngine
{
    public sealed partial class GameObject
    {
        // Set on the holder the host keeps prefabs under: they count as active within their own tree, as assets do.
        internal bool m_assetHolder;
    }
}

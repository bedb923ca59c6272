// Stand-in for the Unity engine: TrailRenderer.
namespace UnityEngine
{
    public partial class TrailRenderer : Renderer
    {
    }
}

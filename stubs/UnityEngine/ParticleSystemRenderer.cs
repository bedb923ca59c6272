// Stand-in for the Unity engine: ParticleSystemRenderer.
namespace UnityEngine
{
    public partial class ParticleSystemRenderer : Renderer
    {
    }
}

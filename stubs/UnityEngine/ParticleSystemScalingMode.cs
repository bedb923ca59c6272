// Stand-in for the Unity engine: ParticleSystemScalingMode.
namespace UnityEngine
{
    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2,
    }
}

// Stand-in for the Unity engine: AnimationClip.
namespace UnityEngine
{
    public partial class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }
}

// Stand-in for the Unity engine: AnimatorClipInfo.
namespace UnityEngine
{
    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }
}

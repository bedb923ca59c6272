// Stand-in for the Unity engine: GradientAlphaKey.
namespace UnityEngine
{
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }
}

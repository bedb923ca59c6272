// Stand-in for the Unity engine: SphereCollider.
namespace UnityEngine
{
    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// Boxes the rotated, scaled cube around the sphere; Unity's sphere bounds ignore rotation
        /// and use the largest scale axis.
        /// </summary>
        public override Bounds bounds => Bounds.Transformed(new Bounds(center, Vector3.one * (radius * 2f)), transform.localToWorldMatrix);
    }
}

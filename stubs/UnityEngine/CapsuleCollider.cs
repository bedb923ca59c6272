// Stand-in for the Unity engine: CapsuleCollider (upright along Y).
namespace UnityEngine
{
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// Has no effect on bounds here, unlike Unity, which lays the height along this axis.
        /// </summary>
        public int direction { get; set; } = 1;

        public override Bounds bounds => Bounds.Transformed(new Bounds(center, new Vector3(radius * 2f, height, radius * 2f)), transform.localToWorldMatrix);
    }
}

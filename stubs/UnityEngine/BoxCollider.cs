// Stand-in for the Unity engine: BoxCollider.
namespace UnityEngine
{
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Bounds.Transformed(new Bounds(center, size), transform.localToWorldMatrix);
    }
}

// Stand-in for the Unity engine: MeshCollider (its bounds are the mesh's bounds).
namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        public override Bounds bounds => sharedMesh != null ? Bounds.Transformed(sharedMesh.bounds, transform.localToWorldMatrix) : base.bounds;
    }
}

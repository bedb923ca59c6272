// Stand-in for the Unity engine: SkinnedMeshRenderer (mesh, bones and root bone are held).
namespace UnityEngine
{
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
    }
}

// Stand-in for the Unity engine: ContactPoint.
namespace UnityEngine
{
    public partial struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }
}

// Stand-in for the Unity engine: LODGroup.
namespace UnityEngine
{
    public partial class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }
}

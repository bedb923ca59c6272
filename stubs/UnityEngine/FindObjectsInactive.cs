// Stand-in for the Unity engine: FindObjectsInactive.
namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }
}

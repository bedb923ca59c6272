// Stand-in for the Unity engine: AnimatorControllerParameter.
namespace UnityEngine
{
    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public float defaultFloat { get; set; }
        public bool defaultBool { get; set; }
        public int defaultInt { get; set; }
    }
}

// Stand-in for the Unity engine: AnimatorStateInfo.
namespace UnityEngine
{
    public partial struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
        public int shortNameHash { get; set; }
        public float normalizedTime { get; set; }
        public float length { get; set; }
        public float speed { get; set; }
        public bool loop { get; set; }

        /// <summary>
        /// Compares only the full-path and short-name hashes; Unity's IsName also matches the
        /// state's legacy path hash.
        /// </summary>
        public bool IsName(string name)
        {
            int h = Animator.StringToHash(name);
            return h == fullPathHash || h == shortNameHash;
        }
    }
}

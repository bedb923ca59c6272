// Stand-in for the Unity engine: RuntimeAnimatorController (the parameters and state names it declares).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object
    {
        public readonly List<AnimatorControllerParameter> m_parameters = new List<AnimatorControllerParameter>();
        public readonly HashSet<int> m_stateHashes = new HashSet<int>();
        public readonly List<AnimationClip> m_clips = new List<AnimationClip>();

        public AnimationClip[] animationClips => m_clips.ToArray();
    }
}

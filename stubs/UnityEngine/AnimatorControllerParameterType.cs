// Stand-in for the Unity engine: AnimatorControllerParameterType.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
    }
}

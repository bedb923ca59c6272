// Stand-in for the Unity engine: HumanBodyBones.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
    }
}

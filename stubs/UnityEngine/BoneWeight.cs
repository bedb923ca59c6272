// Stand-in for the Unity engine: BoneWeight.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct BoneWeight
    {
    }
}

// Stand-in for the Unity engine: AnimatorStateInfo.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct AnimatorStateInfo
    {
    }
}

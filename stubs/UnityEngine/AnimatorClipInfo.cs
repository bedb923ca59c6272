// Stand-in for the Unity engine: AnimatorClipInfo.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct AnimatorClipInfo
    {
    }
}

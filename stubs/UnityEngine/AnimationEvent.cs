// Stand-in for the Unity engine: AnimationEvent.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AnimationEvent
    {
    }
}

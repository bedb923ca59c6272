// Stand-in for the Unity engine: Bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Bounds
    {
    }
}

// Stand-in for the Unity engine: Physics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
    }
}

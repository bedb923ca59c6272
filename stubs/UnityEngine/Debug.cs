// Stand-in for the Unity engine: Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Debug
    {
    }
}

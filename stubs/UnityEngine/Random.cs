// Stand-in for the Unity engine: Random.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Random
    {
    }
}

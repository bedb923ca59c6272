// Stand-in for the Unity engine: Mathf.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Mathf
    {
    }
}

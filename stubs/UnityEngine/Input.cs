// Stand-in for the Unity engine: Input.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
    }
}

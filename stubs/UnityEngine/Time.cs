// Stand-in for the Unity engine: Time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
    }
}

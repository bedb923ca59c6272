// Stand-in for the Unity engine: Vector3.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Vector3
    {
    }
}

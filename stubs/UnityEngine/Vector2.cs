// Stand-in for the Unity engine: Vector2.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Vector2
    {
    }
}

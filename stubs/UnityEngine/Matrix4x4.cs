// Stand-in for the Unity engine: Matrix4x4.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Matrix4x4
    {
    }
}

// Stand-in for the Unity engine: Quaternion.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Quaternion
    {
    }
}

// Stand-in for the Unity engine: RaycastHit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct RaycastHit
    {
    }
}

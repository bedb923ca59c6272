// Stand-in for the Unity engine: Collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
    }
}

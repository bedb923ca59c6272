// Stand-in for the Unity engine: SphereCollider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class SphereCollider : Collider
    {
    }
}

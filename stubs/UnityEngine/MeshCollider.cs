// Stand-in for the Unity engine: MeshCollider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
    }
}

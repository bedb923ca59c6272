// Stand-in for the Unity engine: CapsuleCollider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class CapsuleCollider : Collider
    {
    }
}

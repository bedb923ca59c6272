// Stand-in for the Unity engine: BoxCollider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class BoxCollider : Collider
    {
    }
}

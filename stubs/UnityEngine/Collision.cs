// Stand-in for the Unity engine: Collision.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collision
    {
    }
}

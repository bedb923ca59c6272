// Stand-in for the Unity engine: Rigidbody.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
    }
}

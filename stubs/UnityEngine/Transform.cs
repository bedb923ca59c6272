// Stand-in for the Unity engine: Transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component
    {
    }
}

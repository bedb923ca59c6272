// Stand-in for the Unity engine: Light.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Light : Behaviour
    {
    }
}

// Stand-in for the Unity engine: Component.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
    }
}

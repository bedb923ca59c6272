// Stand-in for the Unity engine: Object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
    }
}

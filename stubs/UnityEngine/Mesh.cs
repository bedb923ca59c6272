// Stand-in for the Unity engine: Mesh.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
    }
}

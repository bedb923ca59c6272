// Stand-in for the Unity engine: Material.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
    }
}

// Stand-in for the Unity engine: ScriptableObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
    }
}

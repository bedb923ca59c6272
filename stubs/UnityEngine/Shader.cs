// Stand-in for the Unity engine: Shader.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
    }
}

// Stand-in for the Unity engine: Renderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
    }
}

// Stand-in for the Unity engine: LineRenderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
    }
}

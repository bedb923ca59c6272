// Stand-in for the Unity engine: MeshRenderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MeshRenderer : Renderer
    {
    }
}

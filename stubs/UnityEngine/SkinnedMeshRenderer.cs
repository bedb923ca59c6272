// Stand-in for the Unity engine: SkinnedMeshRenderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class SkinnedMeshRenderer : Renderer
    {
    }
}

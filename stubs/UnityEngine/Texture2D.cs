// Stand-in for the Unity engine: Texture2D.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
    }
}

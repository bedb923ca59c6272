// Stand-in for the Unity engine: Texture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Texture : Object
    {
    }
}

// Stand-in for the Unity engine: Sprite.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Sprite : Object
    {
    }
}

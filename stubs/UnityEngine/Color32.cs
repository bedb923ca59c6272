// Stand-in for the Unity engine: Color32.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Color32
    {
    }
}

// Stand-in for the Unity engine: Color.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Color
    {
    }
}

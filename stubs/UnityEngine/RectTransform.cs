// Stand-in for the Unity engine: RectTransform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
    }
}

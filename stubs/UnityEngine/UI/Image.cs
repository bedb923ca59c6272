// Stand-in for the Unity engine: Image.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public partial class Image : Graphic
    {
    }
}

// Stand-in for the Unity engine: Text.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public partial class Text : Graphic
    {
    }
}

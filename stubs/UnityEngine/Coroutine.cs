// Stand-in for the Unity engine: Coroutine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Coroutine
    {
    }
}

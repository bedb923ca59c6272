// Stand-in for the Unity engine: Behaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Behaviour : Component
    {
    }
}

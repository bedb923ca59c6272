// Stand-in for the Unity engine: Animator.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
    }
}

// Stand-in for the Unity engine: MonoBehaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
    }
}

// Stand-in for the Unity engine: RigidbodyConstraints.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyConstraints
    {
    }
}

// Stand-in for the Unity engine: ParticleSystem.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
    }
}

// Stand-in for the Unity engine: AudioSource.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
    }
}

// Stand-in for the Unity engine: AudioClip.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
    }
}

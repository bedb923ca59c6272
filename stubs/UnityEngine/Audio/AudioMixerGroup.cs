// Stand-in for the Unity engine: AudioMixerGroup.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}

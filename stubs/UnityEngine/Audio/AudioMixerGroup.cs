// Stand-in for the Unity engine: AudioMixerGroup.
namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}

// Stand-in for the Unity engine: UnityWebRequestMultimedia.
namespace UnityEngine.Networking
{
    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            // Only AudioType.OGGVORBIS is decoded when this stub's request is sent. Unity also
            // decodes other types, such as WAV.
            return new UnityWebRequest(uri) { m_audioType = audioType };
        }
    }
}

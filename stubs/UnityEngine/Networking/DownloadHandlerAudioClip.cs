// Stand-in for the Unity engine: DownloadHandlerAudioClip.
namespace UnityEngine.Networking
{
    public partial class DownloadHandlerAudioClip
    {
        // The clip that a successful request decoded (Ogg Vorbis: length, frequency and channels are read).
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www != null && www.result == UnityWebRequest.Result.Success ? www.m_clip : null;
        }
    }
}

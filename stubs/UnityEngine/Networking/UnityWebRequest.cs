// Stand-in for the Unity engine: UnityWebRequest (file:// URLs only; reads the file when sent).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        internal AudioType m_audioType;
        internal byte[] m_data;
        internal AudioClip m_clip;

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = LocalPath(url);
            if (path == null)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            }
            else if (!File.Exists(path))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            }
            else
            {
                m_data = File.ReadAllBytes(path);
                result = Result.Success;
                if (m_audioType == AudioType.OGGVORBIS)
                {
                    m_clip = AudioClip.FromOgg(m_data, Path.GetFileNameWithoutExtension(path));
                    if (m_clip == null)
                    {
                        Fail(Result.DataProcessingError, "Unable to decode the audio file as Ogg Vorbis");
                    }
                }
            }
            // The file is read synchronously, so the request is done on return. In Unity the
            // request runs asynchronously and finishes in a later frame.
            isDone = true;
            return new UnityWebRequestAsyncOperation(this);
        }

        private void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        private static string LocalPath(string url)
        {
            if (url == null || !url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string s = url.Substring("file://".Length);
            while (s.StartsWith("//"))
            {
                s = s.Substring(1);
            }
            if (s.Length > 2 && s[0] == '/' && char.IsLetter(s[1]) && s[2] == ':')
            {
                s = s.Substring(1);
            }
            return Uri.UnescapeDataString(s);
        }

        public void Dispose()
        {
            m_data = null;
        }
    }
}

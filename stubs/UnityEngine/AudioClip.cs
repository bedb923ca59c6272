// Stand-in for the Unity engine: AudioClip (length, samples, frequency and channels; no sample data).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        public int samples { get; internal set; }
        public int frequency { get; internal set; }
        public int channels { get; internal set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // Reads an Ogg Vorbis file's identification header and last page: sample rate, channels, sample count.
        internal static AudioClip FromOgg(byte[] data, string name)
        {
            if (data == null || data.Length < 58 || data[0] != 'O' || data[1] != 'g' || data[2] != 'g' || data[3] != 'S')
            {
                return null;
            }
            int headerStart = 27 + data[26];
            if (headerStart + 16 > data.Length || data[headerStart] != 1 || data[headerStart + 1] != 'v')
            {
                return null;
            }
            // The clip carries only a name, channel count, sample rate and sample count, whereas a
            // clip Unity loads from Ogg Vorbis also holds the decoded audio.
            var clip = new AudioClip { name = name };
            clip.channels = data[headerStart + 11];
            clip.frequency = BitConverter.ToInt32(data, headerStart + 12);
            for (int i = data.Length - 14; i >= 0; i--)
            {
                if (data[i] == 'O' && data[i + 1] == 'g' && data[i + 2] == 'g' && data[i + 3] == 'S')
                {
                    long granule = BitConverter.ToInt64(data, i + 6);
                    clip.samples = granule > 0 && granule < int.MaxValue ? (int)granule : 0;
                    break;
                }
            }
            return clip;
        }
    }
}

// Stand-in for the Unity engine: Application.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Application
    {
        public static string temporaryCachePath
        {
            get
            {
                // A fixed folder under the system temp path, created on each read, unlike Unity's
                // per-application cache path.
                string path = Path.Combine(Path.GetTempPath(), "UnityStandIn");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}

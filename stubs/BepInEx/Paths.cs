// Stand-in for the BepInEx plugin loader: Paths, where the loader keeps its folders.
using System;
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        // The host may set it; by default the config folder sits in the working folder.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

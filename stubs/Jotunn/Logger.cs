// Stand-in for the Jotunn mod library: Logger (prints to standard output).
using System;

namespace Jotunn
{
    public static partial class Logger
    {
        public static void LogDebug(object data)
        {
            Write("Debug  ", data);
        }

        public static void LogInfo(object data)
        {
            Write("Info   ", data);
        }

        public static void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public static void LogError(object data)
        {
            Write("Error  ", data);
        }

        /// <summary>
        /// Writes each entry to standard output with a fixed Jotunn tag, whereas Jotunn itself logs
        /// through BepInEx's logging.
        /// </summary>
        private static void Write(string level, object data)
        {
            System.Console.WriteLine("[" + level + ":Jotunn] " + data);
        }
    }
}

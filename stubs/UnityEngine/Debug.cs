// Stand-in for the Unity engine: Debug (writes to standard output / standard error).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        /// <summary>
        /// The context argument is ignored here; in Unity it links the message to that object, so
        /// selecting the message in the Console highlights the object.
        /// </summary>
        public static void Log(object message, Object context)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogWarning(object message, Object context)
        {
            LogWarning(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogError(object message, Object context)
        {
            LogError(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine("Exception: " + exception);
        }
    }
}

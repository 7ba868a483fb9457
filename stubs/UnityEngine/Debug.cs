// Stand-in for the Unity engine: Debug (log to the console).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Prints to standard output here, not to Unity's log.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }

        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }

        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }

        internal static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
    }
}

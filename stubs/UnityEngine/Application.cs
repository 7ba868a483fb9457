// Stand-in for the Unity engine: Application (paths, version, quit request).
using System;
using System.IO;

namespace UnityEngine
{
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        static string persistentPath = Path.Combine(DataFolder(), "MapEngineData");

        static string DataFolder()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            return local == "" ? Path.GetTempPath() : local;
        }

        /// <summary>The game is always playing (never in the editor).</summary>
        public static bool isPlaying { get { return true; } }

        /// <summary>Folder for saves and preferences; the start and tests may set it. Created on use.</summary>
        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(persistentPath);
                return persistentPath;
            }
            set { persistentPath = value; }
        }

        /// <summary>The folder of the running assembly.</summary>
        public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }

        public static string version { get; set; } = "1.0";

        /// <summary>The stand-in's online services are local, so the network counts as reachable.</summary>
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }

        /// <summary>Asks the start to stop (Engine.QuitRequested).</summary>
        public static void Quit() { Engine.QuitRequested = true; }
    }
}

// The start: plays the engine's part from the console (see README.md).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Player
{
    /// <summary>
    /// Loads a scene, then runs frames on a fixed step, fed by typed commands, one a line:
    /// press A, hold A, release A, axis A V, mouse X Y, joystick NAME, wait N, hierarchy, quit.
    /// At the end of the input it runs on until Application.Quit. Each frame takes 1/60 s of real time,
    /// as the engine's do (the tests call Run unpaced).
    /// </summary>
    public static class Program
    {
        static readonly TimeSpan FrameTime = TimeSpan.FromSeconds(1.0 / 60.0);
        static Stopwatch clock;
        static TimeSpan due;

        public static int Main(string[] args)
        {
            Scenes.RegisterAll();
            // A second argument names the level the foot scene loads (under Serialized/LevelData), as the level select does.
            if (args.Length > 1) FootSceneInitializer.SetLevelLoadOverride(Resources.Load<TextAsset>("Serialized/LevelData/" + args[1]));
            SceneManager.LoadScene(args.Length > 0 ? args[0] : "MenuScene");
            clock = Stopwatch.StartNew();
            Step();
            string line = null;
            while (!Engine.QuitRequested && (line = Console.In.ReadLine()) != null)
                if (!Run(line, Console.Out)) break;
            while (!Engine.QuitRequested && line == null) Step();
            Engine.Shutdown();
            return 0;
        }

        /// <summary>Runs one frame; in the program, first waits until its 1/60 s of real time has come
        /// (a frame that comes late, after a slow frame or a wait for input, starts at once, without catching up).</summary>
        static void Step()
        {
            if (clock != null)
            {
                TimeSpan now = clock.Elapsed;
                if (due > now) Thread.Sleep(due - now);
                else due = now;
                due += FrameTime;
            }
            Engine.Step();
        }

        /// <summary>Runs one typed command; false on quit.</summary>
        public static bool Run(string line, TextWriter output)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            switch (words[0].ToLowerInvariant())
            {
                case "press": Input.Press(words[1]); Step(); break;
                case "hold": Input.Hold(words[1]); Step(); break;
                case "release": Input.Release(words[1]); Step(); break;
                case "axis": Input.SetAxis(words[1], Number(words[2])); break;
                case "mouse": Input.SetMousePosition(Number(words[1]), Number(words[2])); break;
                case "joystick": Input.PlugJoystick(line.Trim().Substring(words[0].Length).Trim()); break;
                case "wait":
                    for (int i = int.Parse(words[1], CultureInfo.InvariantCulture); i > 0 && !Engine.QuitRequested; i--) Step();
                    break;
                case "hierarchy": Engine.PrintHierarchy(output); break;
                case "quit": return false;
                default: output.WriteLine("unknown command: " + words[0]); break;
            }
            return true;
        }

        static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    }
}

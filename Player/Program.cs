// The start: plays the engine's part from the console (see README.md).
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Player
{
    /// <summary>
    /// Loads a scene, then runs frames on a fixed step, fed by typed commands, one a line:
    /// press A, hold A, release A, axis A V, mouse X Y, joystick NAME, wait N, hierarchy, quit.
    /// At the end of the input it runs on until Application.Quit.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Scenes.RegisterAll();
            // A second argument names the level the foot scene loads (under Serialized/LevelData), as the level select does.
            if (args.Length > 1) FootSceneInitializer.SetLevelLoadOverride(Resources.Load<TextAsset>("Serialized/LevelData/" + args[1]));
            SceneManager.LoadScene(args.Length > 0 ? args[0] : "MenuScene");
            Engine.Step();
            string line;
            while (!Engine.QuitRequested && (line = Console.In.ReadLine()) != null)
                if (!Run(line, Console.Out)) return 0;
            while (!Engine.QuitRequested) Engine.Step();
            return 0;
        }

        /// <summary>Runs one typed command; false on quit.</summary>
        public static bool Run(string line, TextWriter output)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            switch (words[0].ToLowerInvariant())
            {
                case "press": Input.Press(words[1]); Engine.Step(); break;
                case "hold": Input.Hold(words[1]); Engine.Step(); break;
                case "release": Input.Release(words[1]); Engine.Step(); break;
                case "axis": Input.SetAxis(words[1], Number(words[2])); break;
                case "mouse": Input.SetMousePosition(Number(words[1]), Number(words[2])); break;
                case "joystick": Input.PlugJoystick(line.Trim().Substring(words[0].Length).Trim()); break;
                case "wait":
                    for (int i = int.Parse(words[1], CultureInfo.InvariantCulture); i > 0 && !Engine.QuitRequested; i--) Engine.Step();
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

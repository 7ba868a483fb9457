// Stand-in for the Unity engine: Input, the one input state of the machine, fed by the start and tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keys, buttons and actions share one space of names (case-insensitive): a KeyCode name
    /// ("Escape", "Mouse0"...) or an action name. The feed members (Press, Hold, Release, SetAxis,
    /// SetMousePosition, PlugJoystick) are called between frames; Engine.Step advances the Down/Up edges at the end of each frame.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<string> held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> down = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> up = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> releaseAfterFrame = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> joysticks = new List<string>();

        // ---- feed ----

        /// <summary>Down this frame, released the next frame.</summary>
        public static void Press(string name)
        {
            Hold(name);
            releaseAfterFrame.Add(name);
        }

        /// <summary>Down this frame, held until released.</summary>
        public static void Hold(string name)
        {
            if (held.Add(name)) down.Add(name);
        }

        /// <summary>Up this frame.</summary>
        public static void Release(string name)
        {
            if (held.Remove(name)) up.Add(name);
            releaseAfterFrame.Remove(name);
        }

        public static void SetAxis(string name, float value) { axes[name] = value; }

        public static void SetMousePosition(float x, float y) { mousePosition = new Vector3(x, y, 0f); }

        /// <summary>Plugs in a joystick of that name, in the next slot.</summary>
        public static void PlugJoystick(string name) { joysticks.Add(name); }

        /// <summary>Called by Engine.Step at the end of each frame: clears the edges, lifts pressed names.</summary>
        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            foreach (string name in releaseAfterFrame)
                if (held.Remove(name)) up.Add(name);
            releaseAfterFrame.Clear();
        }

        internal static void Reset()
        {
            held.Clear();
            down.Clear();
            up.Clear();
            releaseAfterFrame.Clear();
            axes.Clear();
            joysticks.Clear();
            mousePosition = Vector3.zero;
        }

        // ---- reads ----

        public static bool GetButton(string name) { return held.Contains(name); }

        public static bool GetButtonDown(string name) { return down.Contains(name); }

        public static bool GetButtonUp(string name) { return up.Contains(name); }

        public static float GetAxis(string name) { return axes.TryGetValue(name, out float v) ? v : 0f; }

        public static float GetAxisRaw(string name) { return GetAxis(name); }

        public static bool GetKeyDown(KeyCode key) { return GetButtonDown(key.ToString()); }

        public static bool anyKeyDown { get { return down.Count > 0; } }

        public static Vector3 mousePosition { get; private set; }

        /// <summary>The joysticks plugged in, by slot.</summary>
        public static string[] GetJoystickNames() { return joysticks.ToArray(); }
    }

    /// <summary>Keys the scripts name; any other key is read by name through Input's string members.</summary>
    public enum KeyCode
    {
        None,
        Escape,
    }
}

// Stands in for Unity's Input and Time: the keys that the PlayerLoop's host holds, the keys that went down
// in this frame, and the loop's fixed step of 1/60 s.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { A, D, E, Space, Return, Escape, LeftArrow, RightArrow }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        internal static void Press(KeyCode key) { if (held.Add(key)) pressed.Add(key); }
        internal static void Release(KeyCode key) { held.Remove(key); }
        internal static void BeginFrame() { down.Clear(); down.UnionWith(pressed); pressed.Clear(); }
        internal static void Reset() { held.Clear(); pressed.Clear(); down.Clear(); }
    }

    public static class Time
    {
        public static float deltaTime => PlayerLoop.Step;
        public static float unscaledDeltaTime => PlayerLoop.Step;
    }
}

// Stand-in for Unity's keyboard input; Input.SetKey is stand-in only (a key pressed between frames is "down" in the next frame).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        G = 103, H, J = 106, L = 108, R = 114,
        KeypadPlus = 270,
        F7 = 288,
        RightShift = 303, LeftShift, LeftControl = 306, LeftAlt = 308,
    }

    public static class Input
    {
        static readonly Dictionary<KeyCode, int> Down = new Dictionary<KeyCode, int>();

        /// <summary>Stand-in only: presses or releases a key.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) { if (!Down.ContainsKey(key)) Down[key] = Time.frameCount; }
            else Down.Remove(key);
        }

        public static bool GetKey(KeyCode key) => Down.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => Down.TryGetValue(key, out int f) && f == Time.frameCount - 1;
    }
}

// Stand-in for Unity's keyboard input; Input.SetKey is stand-in only (a key pressed between frames is "down" in the next frame).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    public static class Input
    {
        static readonly Dictionary<KeyCode, int> Down = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> Up = new Dictionary<KeyCode, int>();

        /// <summary>Stand-in only: presses or releases a key.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) { if (!Down.ContainsKey(key)) Down[key] = Time.frameCount; }
            else if (Down.Remove(key)) Up[key] = Time.frameCount;
        }

        public static bool GetKey(KeyCode key) => Down.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => Down.TryGetValue(key, out int f) && f == Time.frameCount - 1;
        public static bool GetKeyUp(KeyCode key) => Up.TryGetValue(key, out int f) && f == Time.frameCount - 1;
        public static bool anyKey => Down.Count > 0;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition { get; set; }
    }
}

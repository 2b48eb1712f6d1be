// Stand-in for the game's ZInput: buttons by name, the mouse, its wheel and the sticks (at rest); the setters (SetButton, SetMouseScrollWheel, SetGamepad) are stand-in only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    static readonly Dictionary<string, int> Held = new Dictionary<string, int>();
    static bool s_gamepad;

    /// <summary>Stand-in only: presses or releases a button; it is "down" in the first frame after it went down.</summary>
    public static void SetButton(string name, bool down)
    {
        if (!down) Held.Remove(name);
        else if (!Held.ContainsKey(name)) Held[name] = Time.frameCount;
    }

    /// <summary>Stand-in only: a gamepad in use instead of mouse and keyboard.</summary>
    public static void SetGamepad(bool active) => s_gamepad = active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Held.TryGetValue(name, out int frame) && frame == Time.frameCount - 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Held.ContainsKey(name);

    public static bool IsGamepadActive() => s_gamepad;
    public static bool IsMouseActive() => !s_gamepad;
    public static Vector2 GetMouseDelta() => Vector2.zero;
    public static float GetJoyLeftStickX() => 0f;
    public static float GetJoyLeftStickY() => 0f;
    public static float GetJoyRightStickX() => 0f;
    public static float GetJoyRightStickY() => 0f;

    private static float s_wheel;
    private static int s_wheelFrame = -1;

    /// <summary>Stand-in only: the wheel reads this value in the first frame after the call.</summary>
    public static void SetMouseScrollWheel(float value) { s_wheel = value; s_wheelFrame = Time.frameCount; }

    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Internal_GetMouseScrollWheel() => s_wheelFrame == Time.frameCount - 1 ? s_wheel : 0f;
}

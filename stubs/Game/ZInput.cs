// Stand-in for the game's ZInput: buttons by name, the mouse, its wheel and the sticks; the setters (SetButton, SetMouseDelta, SetMouseScrollWheel, SetSticks, SetGamepad) are stand-in only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    static readonly Dictionary<string, int> Held = new Dictionary<string, int>();
    static Vector2 s_mouseDelta, s_leftStick, s_rightStick;
    static bool s_gamepad;

    /// <summary>Stand-in only: presses or releases a button; it is "down" in the first frame after it went down.</summary>
    public static void SetButton(string name, bool down)
    {
        if (!down) Held.Remove(name);
        else if (!Held.ContainsKey(name)) Held[name] = Time.frameCount;
    }

    /// <summary>Stand-in only: how far the mouse moves each frame.</summary>
    public static void SetMouseDelta(Vector2 delta) => s_mouseDelta = delta;
    /// <summary>Stand-in only: the sticks' positions.</summary>
    public static void SetSticks(Vector2 left, Vector2 right) { s_leftStick = left; s_rightStick = right; }
    /// <summary>Stand-in only: a gamepad in use instead of mouse and keyboard.</summary>
    public static void SetGamepad(bool active) => s_gamepad = active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Held.TryGetValue(name, out int frame) && frame == Time.frameCount - 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Held.ContainsKey(name);

    public static bool IsGamepadActive() => s_gamepad;
    public static bool IsMouseActive() => !s_gamepad;
    public static Vector2 GetMouseDelta() => s_mouseDelta;
    public static float GetJoyLeftStickX() => s_leftStick.x;
    public static float GetJoyLeftStickY() => s_leftStick.y;
    public static float GetJoyRightStickX() => s_rightStick.x;
    public static float GetJoyRightStickY() => s_rightStick.y;

    private static float s_wheel;
    private static int s_wheelFrame = -1;

    /// <summary>Stand-in only: the wheel reads this value in the first frame after the call.</summary>
    public static void SetMouseScrollWheel(float value) { s_wheel = value; s_wheelFrame = Time.frameCount; }

    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Internal_GetMouseScrollWheel() => s_wheelFrame == Time.frameCount - 1 ? s_wheel : 0f;
}

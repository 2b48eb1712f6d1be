// Stand-in for the game's PlayerController: the look settings, and whether the player's input acts (a patch hooks TakeInput).
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static float m_gamepadSens = 1f;
    public static bool m_invertMouse;
    public static bool m_invertCameraX;
    public static bool m_invertCameraY;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

// Stand-in for the game's Minimap: the big map is never open here; m_inTextInput (stand-in only) is true while a pin name is typed.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static bool IsOpen() => false;
    public static Minimap instance;
    public bool m_inTextInput;

    private void Awake() => instance = this;
    public static bool InTextInput() => instance != null && instance.m_inTextInput;
}

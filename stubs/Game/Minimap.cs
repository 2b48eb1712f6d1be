// Stand-in for the game's Minimap: the big map is never open here.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static bool IsOpen() => false;
    public static bool InTextInput() => false;
}

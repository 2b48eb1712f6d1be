// Stand-in for the game's TextInput: visible while its object is live and active.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.isActiveAndEnabled;
}

// Stand-in for the game's Console: visible while its object is live and active.
// Stand-in for the game's Console: whether it is open (a global class, so code that means the system's writes System.Console).
using UnityEngine;

public class Console : MonoBehaviour
{
    public static Console instance;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.isActiveAndEnabled;
    public static bool IsVisible() => false;
}

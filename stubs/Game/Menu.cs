// Stand-in for the game's Menu: visible while its object is live and active.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.isActiveAndEnabled;
}

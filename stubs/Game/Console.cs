// Stand-in for the game's Console: visible while its object is live and active.
using UnityEngine;

public class Console : MonoBehaviour
{
    public static Console instance;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.isActiveAndEnabled;
}

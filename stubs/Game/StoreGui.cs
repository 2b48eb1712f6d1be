// Stand-in for the game's StoreGui: visible while its object is live and active.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.isActiveAndEnabled;
}

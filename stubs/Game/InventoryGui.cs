// Stand-in for the game's InventoryGui: visible while its object is live and active.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.isActiveAndEnabled;
}

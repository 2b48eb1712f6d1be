// Stand-in for the game's Chat: it has the focus while its object is active.
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    public bool HasFocus() => isActiveAndEnabled;
}

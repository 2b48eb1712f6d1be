// Stand-in for the game's Chat: it has the focus while its object is active.
// Stand-in for the game's Chat: whether its input has the focus.
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    public bool HasFocus() => isActiveAndEnabled;
    public bool HasFocus() => false;
}

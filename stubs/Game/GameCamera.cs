// Stand-in for the game's GameCamera: the camera the build ray starts from.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }
}

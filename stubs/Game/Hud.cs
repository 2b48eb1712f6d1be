// Stand-in for the game's Hud: the build menu it holds.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

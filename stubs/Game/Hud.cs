// Stand-in for the game's Hud: the build menu it holds, shown while its object is active.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeInHierarchy;
    public static bool InRadial() => false;
}

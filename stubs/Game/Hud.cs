// Stand-in for the game's Hud: the build menu it holds, shown while its object is active; the crosshair, updated every frame.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;
    public Image m_crosshair;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { if (Player.m_localPlayer != null) UpdateCrosshair(Player.m_localPlayer, 0f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage) { }
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeInHierarchy;
    public static bool InRadial() => false;
}

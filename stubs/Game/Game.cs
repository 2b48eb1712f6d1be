// Stand-in for the game's Game: world level, pause (the pause menu pauses the single-player game), durability rate.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier = 1f;

    private void Awake() { instance = this; }
    public static bool IsPaused() => Menu.IsVisible();
    public static float m_durabilityRate = 1f;
}

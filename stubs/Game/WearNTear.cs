// Stand-in for the game's WearNTear: health, wetness from rain or water, wear.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private float m_healthNow;
    /// <summary>Rain falls on the piece and no roof covers it.</summary>
    private bool m_rainWet;

    private void Awake() { m_healthNow = m_health; }

    public float GetHealthPercentage() => m_healthNow / m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWet() => m_rainWet || IsUnderWater();

    private bool IsUnderWater()
    {
        WaterVolume volume = null;
        return Floating.GetWaterLevel(transform.position, ref volume) > transform.position.y;
    }

    /// <summary>A wet piece loses health as time passes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (IsWet()) m_healthNow = Mathf.Max(0f, m_healthNow - time);
    }
}

// Stand-in for the game's WearNTear: health, wetness from rain or water, wear, repair, removal; the live list of pieces, their material and their snow objects, shown from the snow buildup; support as plain data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private float m_healthNow;
    /// <summary>Rain falls on the piece and no roof covers it.</summary>
    private bool m_rainWet;

    /// <summary>Takes the piece down; it drops its materials unless told not to.</summary>
    public void Remove(bool blockDrop = false)
    {
        if (!blockDrop) GetComponent<Piece>()?.DropResources();
        Destroy(gameObject);
    }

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

    public enum MaterialType { Wood, HardWood, Stone, Marble, Ashstone, Ancient, Iron, Ruby }

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public MeshRenderer m_snow, m_snowWorn, m_snowBroken;
    public float m_snowBuildup;
    public MaterialType m_materialType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_healthNow = m_health; s_allInstances.Add(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    /// <summary>Support: what the piece has, the most its material can have, the least it needs to stand (data a test sets).</summary>
    public float m_support = 100f, m_maxSupport = 100f, m_minSupport = 10f;
    public float GetSupport() => m_support;
    public float GetMaxSupport() => m_maxSupport;
    public float GetMinSupport() => m_minSupport;

    /// <summary>The snow objects are shown while the buildup is past a quarter, hidden otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSnowVisual()
    {
        foreach (MeshRenderer snow in new[] { m_snow, m_snowWorn, m_snowBroken })
            if (snow != null) snow.gameObject.SetActive(m_snowBuildup > 0.25f);
    }

    /// <summary>Back to full health; false when it already was.</summary>
    public bool Repair()
    {
        if (m_healthNow >= m_health) return false;
        m_healthNow = m_health;
        return true;
    }
}

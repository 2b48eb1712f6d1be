// Stand-in for the game's Character: walking and running speed; the deep-snow slow of the Deep North, read while walking and on ground contact.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public float m_deepSnowSlowMax;
    public Heightmap.Biome m_lastBiome;
    public Rigidbody m_body;
    /// <summary>Stand-in only: the deep-snow slow the last update applied.</summary>
    public float m_deepSnowSlow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt) => Slow();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundContact(float dt) => Slow();

    private void Slow()
    {
        m_deepSnowSlow = m_lastBiome == Heightmap.Biome.DeepNorth ? m_deepSnowSlowMax : 0f;
        m_body.velocity *= 1f - m_deepSnowSlow;
    }
}

// Stand-in for the game's Destructible: health (m_health raised by the world level) kept in its ZDO under "health"; hits land on the owner.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        float max = m_health + Game.m_worldLevel * m_health * (Game.instance != null ? Game.instance.m_worldLevelMineHPMultiplier : 0f);
        int health = "health".GetStableHashCode();
        view.GetZDO().Set(health, view.GetZDO().GetFloat(health, max) - hit.m_damage);
    }
}

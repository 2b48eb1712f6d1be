// Stand-in for the game's EffectArea: typed areas (a sphere or capsule trigger), the list of live ones, the search by point.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { PlayerBase = 4 }

    private static List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { s_allAreas.Add(this); }

    private void OnDestroy() { s_allAreas.Remove(this); }

    public static List<EffectArea> GetAllAreas() => s_allAreas;

    /// <summary>The first live area of the type whose trigger holds the point (a capsule as a ball of its radius).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (!area || !area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            Collider c = area.GetComponent<Collider>();
            float r = c is SphereCollider s ? s.radius : c is CapsuleCollider k ? k.radius : 0f;
            if (Vector3.Distance(area.transform.position, p) <= r * area.transform.lossyScale.x + radius) return area;
        }
        return null;
    }
}

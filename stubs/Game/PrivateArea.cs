// Stand-in for the game's PrivateArea (ward): a point inside a ward the local player is not allowed in has no access.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    /// <summary>Stand-in only: the local player is on this ward's list.</summary>
    public bool m_allowed;

    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Exists(a => a && !a.m_allowed && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

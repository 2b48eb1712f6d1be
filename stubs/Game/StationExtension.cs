// Stand-in for the game's StationExtension: a station upgrade, its connection distance, the list of live upgrades.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    private static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_allExtensions.Add(this); }

    private void OnDestroy() { m_allExtensions.Remove(this); }

    /// <summary>Another upgrade of the same kind stands within the radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OtherExtensionInRange(float radius) =>
        m_allExtensions.Exists(e => e && e != this && Utils.GetPrefabName(e.gameObject) == Utils.GetPrefabName(gameObject) &&
                                    Vector3.Distance(e.transform.position, transform.position) < radius);
}

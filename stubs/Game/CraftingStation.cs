// Stand-in for the game's crafting station: build range, range per upgrade level, the list of live stations, the station in build range (patches hook it).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    private float m_updateExtensionTimer;

    private void Awake() { m_allStations.Add(this); }
    private void OnDestroy() { m_allStations.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public float GetStationBuildRange() => m_rangeBuild;

    /// <summary>A station of that name whose build range reaches the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Find(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

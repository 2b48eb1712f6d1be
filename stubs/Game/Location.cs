// Stand-in for the game's Location: a place where building is not allowed near it (a patch hooks IsInsideNoBuildLocation).
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Location : MonoBehaviour
{
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        FindObjectsByType<Location>(FindObjectsSortMode.None).Any(l => l.m_noBuild && Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
}

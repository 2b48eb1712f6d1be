// Stand-in for the game's Floating: the water level at a point.
using UnityEngine;

public class Floating : MonoBehaviour
{
    /// <summary>The surface height of the water volume, -10000 where there is none.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        previousAndOut = Object.FindFirstObjectByType<WaterVolume>();
        return previousAndOut ? previousAndOut.transform.position.y : -10000f;
    }
}

// Stand-in for the game's TerrainModifier: its paint types.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate }
}

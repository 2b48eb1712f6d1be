// Stand-in for the game's TerrainComp.
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
}

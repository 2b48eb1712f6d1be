// Stand-in for the game's TerrainOp.
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
}

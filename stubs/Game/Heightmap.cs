// Stand-in for the game's Heightmap.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
}

// Stand-in for the game's WaterVolume: a body of water whose surface lies at its height.
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
}

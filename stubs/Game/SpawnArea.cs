// Stand-in for the game's SpawnArea: marks a spawner.
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
}

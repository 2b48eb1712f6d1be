// Stand-in for the game's Smelter.
using UnityEngine;

public class Smelter : MonoBehaviour
{
}

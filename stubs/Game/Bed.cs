// Stand-in for the game's Bed.
using UnityEngine;

public class Bed : MonoBehaviour
{
}

// Stand-in for the game's Fireplace.
using UnityEngine;

public class Fireplace : MonoBehaviour
{
}

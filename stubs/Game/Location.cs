// Stand-in for the game's Location.
using UnityEngine;

public class Location : MonoBehaviour
{
}

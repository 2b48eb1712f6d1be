// Stand-in for the game's Ship.
using UnityEngine;

public class Ship : MonoBehaviour
{
}

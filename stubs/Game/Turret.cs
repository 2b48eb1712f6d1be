// Stand-in for the game's Turret.
using UnityEngine;

public class Turret : MonoBehaviour
{
}

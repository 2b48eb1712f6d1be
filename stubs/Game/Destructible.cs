// Stand-in for the game's Destructible.
using UnityEngine;

public class Destructible : MonoBehaviour
{
}

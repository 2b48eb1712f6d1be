// Stand-in for the game's Demister: it clears the mist within the reach of the force field on its object.
using UnityEngine;

public class Demister : MonoBehaviour
{
}

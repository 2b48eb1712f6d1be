// Stand-in for the game's Fermenter.
using UnityEngine;

public class Fermenter : MonoBehaviour
{
}

// Stand-in for the game's Character.
using UnityEngine;

public class Character : MonoBehaviour
{
}

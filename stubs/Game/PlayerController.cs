// Stand-in for the game's PlayerController.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
}

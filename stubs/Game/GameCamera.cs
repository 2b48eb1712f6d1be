// Stand-in for the game's GameCamera.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
}

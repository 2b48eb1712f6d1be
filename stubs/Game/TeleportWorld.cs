// Stand-in for the game's TeleportWorld.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
}

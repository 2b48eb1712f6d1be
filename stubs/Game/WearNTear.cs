// Stand-in for the game's WearNTear.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
}

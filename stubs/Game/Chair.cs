// Stand-in for the game's Chair.
using UnityEngine;

public class Chair : MonoBehaviour
{
}

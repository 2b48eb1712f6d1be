// Stand-in for the game's Vagon.
// Stand-in for the game's Vagon (cart).
using UnityEngine;

public class Vagon : MonoBehaviour
{
}

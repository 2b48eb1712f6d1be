// Stand-in for the game's Vagon.
using UnityEngine;

public class Vagon : MonoBehaviour
{
}

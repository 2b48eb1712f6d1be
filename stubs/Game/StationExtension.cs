// Stand-in for the game's StationExtension.
using UnityEngine;

public class StationExtension : MonoBehaviour
{
}

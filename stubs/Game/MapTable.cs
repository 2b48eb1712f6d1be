// Stand-in for the game's MapTable.
using UnityEngine;

public class MapTable : MonoBehaviour
{
}

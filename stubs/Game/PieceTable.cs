// Stand-in for the game's PieceTable.
using UnityEngine;

public class PieceTable : MonoBehaviour
{
}

// Stand-in for the game's Piece.
using UnityEngine;

public class Piece : MonoBehaviour
{
}

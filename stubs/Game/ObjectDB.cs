// Stand-in for the game's ObjectDB.
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
}

// Stand-in for the game's BuildUi.
using UnityEngine;

public class BuildUi : MonoBehaviour
{
}

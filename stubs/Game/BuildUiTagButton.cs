// Stand-in for the game's BuildUiTagButton.
using UnityEngine;

public class BuildUiTagButton : MonoBehaviour
{
}

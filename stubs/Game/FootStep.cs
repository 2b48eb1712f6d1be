// Stand-in for the game's FootStep.
using UnityEngine;

public class FootStep : MonoBehaviour
{
}

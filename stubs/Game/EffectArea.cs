// Stand-in for the game's EffectArea.
using UnityEngine;

public class EffectArea : MonoBehaviour
{
}

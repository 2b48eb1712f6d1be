// Stand-in for the game's StatusEffect.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
}

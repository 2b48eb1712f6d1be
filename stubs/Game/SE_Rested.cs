// Stand-in for the game's SE_Rested.
using UnityEngine;

public class SE_Rested : StatusEffect
{
}

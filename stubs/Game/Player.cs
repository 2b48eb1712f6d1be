// Stand-in for the game's Player.
using UnityEngine;

public class Player : Humanoid
{
}

// Stand-in for the game's PlayerController: whether the player's input acts (a patch hooks TakeInput).
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

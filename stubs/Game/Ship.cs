// Stand-in for the game's Ship: who is aboard; a ship with someone aboard can not be removed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public readonly List<Player> m_players = new List<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_players.Count == 0;
}

// Stand-in for the game's Piece: comfort group, target flags, creator, the set of live comfort pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Rug, Display, Decor, Garland, Lantern, Leisure }

    internal static HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();
    internal static int s_ghostLayer = 23;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_primaryTarget;
    public bool m_randomTarget;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { if (m_comfort > 0) s_allComfortPieces.Add(this); }

    private void OnDestroy() { s_allComfortPieces.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) { m_creator = uid; }

    public bool IsPlacedByPlayer() => m_creator != 0;
}

// Stand-in for the game's SE_Rested: the comfort pieces within 10 m of a point.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Rested : StatusEffect
{
    private static List<Piece> s_tempPieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        s_tempPieces.Clear();
        foreach (Piece piece in Piece.s_allComfortPieces)
            if (piece && piece.gameObject.layer != Piece.s_ghostLayer && Vector3.Distance(point, piece.transform.position) < 10f)
                s_tempPieces.Add(piece);
        return s_tempPieces;
    }
}

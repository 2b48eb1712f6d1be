using System.Collections.Generic;
using UnityEngine;

namespace DrabeDex;

// The building a piece belongs to: every player-built piece that touches it, and what touches those.
internal static class Buildings
{
    /// <summary>Out from the clicked piece through every placed piece whose colliders touch the bounds of one
    /// already found, yielding each piece as it is searched.</summary>
    internal static IEnumerable<Piece> Connected(Piece start, List<Piece> found, int max)
    {
        // The start piece is marked as seen up front so that no neighbour's search queues it a
        // second time.
        HashSet<Piece> seen = new HashSet<Piece> { start };
        found.Add(start);
        Collider[] hits = new Collider[128];
        int mask = LayerMask.GetMask("piece", "piece_nonsolid");
        // found grows while it is walked, so this is a breadth-first search. It stops once
        // max pieces have been found, even if some are not yet searched.
        for (int i = 0; i < found.Count && found.Count < max; i++)
        {
            Piece at = found[i];
            if (at == null)
            {
                continue;
            }
            // Starts as a zero-size box at the pivot, so a piece with no enabled solid
            // collider still searches around its own position.
            Bounds box = new Bounds(at.transform.position, Vector3.zero);
            foreach (Collider c in at.GetComponentsInChildren<Collider>())
            {
                if (c.enabled && !c.isTrigger)
                {
                    box.Encapsulate(c.bounds);
                }
            }

            // The box is grown by 0.1 m on every side so that pieces which only touch still
            // count as connected. Only the first 128 colliders the query fills in are looked
            // at for each piece.
            int count = Physics.OverlapBoxNonAlloc(box.center, box.extents + Vector3.one * 0.1f,
                hits, Quaternion.identity, mask);
            for (int h = 0; h < count; h++)
            {
                Piece near = hits[h] != null ? hits[h].GetComponentInParent<Piece>() : null;
                // Any player-placed piece carries the search on, whatever its wood, so pieces
                // of one wood joined only through another wood are still reached.
                if (near != null && near.IsPlacedByPlayer() && seen.Add(near))
                {
                    found.Add(near);
                }
            }
            // Yielded only after this piece's neighbours are queued, so each step the caller
            // counts is one fully searched piece.
            yield return at;
        }
    }
}

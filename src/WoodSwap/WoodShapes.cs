using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WoodSwap
{
    /// <summary>
    /// The woods the tools offer and the game's pieces by shape: one row of same-shaped pieces, one entry per
    /// wood ("" where that wood has no such shape). How a piece of one wood stands in for another is worked out
    /// from the two prefabs' snap points.
    /// </summary>
    internal static class WoodShapes
    {
        public static readonly string[] Types =
            { "Wood", "Core wood", "Dark wood", "Iron wood", "Ashwood", "Yggdrasil wood", "Thatch", "Shingles" };

        /// <summary>Per wood, the piece whose icon its tool shows when the sheet has none.</summary>
        public static readonly string[] IconPieces =
            { "woodwall", "wood_wall_log", "darkwood_beam", "woodiron_beam", "ashwood_wall", "", "wood_roof", "darkwood_roof" };

        private static readonly string[][] Rows =
        {
            new[] { "wood_beam", "", "darkwood_beam", "woodiron_beam", "ashwood_beam", "", "", "" },
            new[] { "wood_beam_26", "wood_log_26", "darkwood_beam_26", "", "", "", "", "" },
            new[] { "wood_beam_45", "wood_log_45", "darkwood_beam_45", "", "", "", "", "" },
            new[] { "wood_pole2", "wood_pole_log", "darkwood_pole", "woodiron_pole", "ashwood_pole", "", "", "" },
            new[] { "woodwall", "wood_wall_log", "", "", "ashwood_wall", "", "", "" },
            new[] { "wood_floor", "", "", "", "ashwood_floor", "", "", "" },
            new[] { "", "", "", "", "", "", "wood_roof", "darkwood_roof" },
            new[] { "", "", "", "", "", "", "wood_roof_45", "darkwood_roof_45" },
            new[] { "", "", "", "", "", "", "wood_roof_top", "darkwood_roof_top" },
            new[] { "", "", "", "", "", "", "wood_roof_top_45", "darkwood_roof_top_45" },
            new[] { "", "", "", "", "", "", "wood_roof_ocorner", "darkwood_roof_ocorner" },
            new[] { "", "", "", "", "", "", "wood_roof_icorner", "darkwood_roof_icorner" },
            new[] { "", "", "", "", "", "", "wood_roof_ocorner_45", "darkwood_roof_ocorner_45" },
            new[] { "", "", "", "", "", "", "wood_roof_icorner_45", "darkwood_roof_icorner_45" },
        };

        public sealed class Member
        {
            public int Type;
            public string[] Row;
        }

        /// <summary>The new piece, and where it goes in the old piece's own frame.</summary>
        public sealed class Fit
        {
            public Piece Piece;
            public Vector3 Move;
            public Quaternion Turn;
        }

        public static string ToolId(int type) => "woodswap_" + Types[type].Replace(" ", "").ToLowerInvariant();

        public static Piece PieceOf(string prefab)
        {
            GameObject go = ZNetScene.instance != null && prefab.Length > 0 ? ZNetScene.instance.GetPrefab(prefab) : null;
            return go != null ? go.GetComponent<Piece>() : null;
        }

        public static Member MemberOf(string prefab)
        {
            foreach (string[] row in Rows)
            {
                int type = Array.IndexOf(row, prefab);
                if (type >= 0)
                {
                    return new Member { Type = type, Row = row };
                }
            }
            return null;
        }

        /// <summary>
        /// The piece of the row in that wood, turned a quarter at a time and moved so that its snap points
        /// fall on the old piece's (within 5 cm); null when the game has no such prefab or no turn fits.
        /// </summary>
        public static Fit FitFor(string prefab, Member member, int type, Action<string> log)
        {
            Piece old = PieceOf(prefab), piece = PieceOf(member.Row[type]);
            if (old == null || piece == null)
            {
                log?.Invoke("Wood Swap: no prefab " + (old == null ? prefab : member.Row[type]));
                return null;
            }
            List<Vector3> want = SnapPoints(old), have = SnapPoints(piece);
            if (want.Count == have.Count)
            {
                for (int quarter = 0; quarter < 4; quarter++)
                {
                    Quaternion turn = Quaternion.Euler(0f, quarter * 90f, 0f);
                    List<Vector3> turned = have.Select(p => turn * p).ToList();
                    Vector3 move = want.Count == 0 ? Vector3.zero : Centre(want) - Centre(turned);
                    if (want.All(w => turned.Any(t => (t + move - w).sqrMagnitude < 0.0025f)))
                    {
                        return new Fit { Piece = piece, Move = move, Turn = turn };
                    }
                }
            }
            log?.Invoke("Wood Swap: the snap points of " + member.Row[type] + " do not match " + prefab);
            return null;
        }

        private static List<Vector3> SnapPoints(Piece piece)
        {
            List<Transform> points = new List<Transform>();
            piece.GetSnapPoints(points);
            return points.Select(t => piece.transform.InverseTransformPoint(t.position)).ToList();
        }

        private static Vector3 Centre(List<Vector3> points) =>
            points.Aggregate(Vector3.zero, (sum, p) => sum + p) / points.Count;
    }
}

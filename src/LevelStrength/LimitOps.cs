/*
 * Raises the terrain height limit and makes two game terrain methods follow a square shape, by
 * rewriting their IL with Harmony transpilers. PatchHeights swaps each float constant 8 or -8 in
 * three TerrainComp methods for a call to UpLimit or DownLimit, so Ops.Limit is read when the game
 * code runs and a changed setting applies without patching again. PatchSquares redirects
 * Vector2.Distance calls in SmoothTerrain and PaintCleared to ShapeDistance, which switches to the
 * larger axis difference while Ops.Square is set. A method that cannot be found, or holds nothing
 * to replace, only logs a warning. OpData carries one custom operation's parameters, and Terrain
 * gives Ops access to private TerrainComp fields.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace LevelStrength
{
    internal static class Limits
    {
        /// <summary>
        /// Resolved once, when the class is first used; the transpilers emit calls to these instead
        /// of looking them up per patch.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Up = AccessTools.Method(typeof(Limits), nameof(UpLimit));
        private static readonly System.Reflection.MethodInfo Down = AccessTools.Method(typeof(Limits), nameof(DownLimit));
        /// <summary>
        /// The exact method the square transpiler matches; ShapeDistance takes the same two Vector2
        /// and returns a float, so swapping only the call operand leaves the stack unchanged.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Distance = AccessTools.Method(typeof(Vector2), nameof(Vector2.Distance));
        private static readonly System.Reflection.MethodInfo OurDistance = AccessTools.Method(typeof(Limits), nameof(ShapeDistance));

        /// <summary>
        /// Ops.Limit is never below the vanilla limit, so the patched bounds only ever widen.
        /// </summary>
        private static float UpLimit() { return Ops.Limit; }
        private static float DownLimit() { return -Ops.Limit; }
        private static float ShapeDistance(Vector2 a, Vector2 b)
        {
            // Ops.Square is thread-static and set by Doing.Prefix during one operation. Example: a
            // (0,0), b (3,4) gives 5 when round and 4 when square.
            return !Ops.Square ? Vector2.Distance(a, b) : Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y));
        }

        internal static void PatchHeights(Harmony harmony)
        {
            var transpiler = new HarmonyMethod(typeof(Limits), nameof(HeightTranspiler));
            foreach (string name in new[] { "LevelTerrain", "RaiseTerrain", "ApplyToHeightmap" })
            {
                // Looked up by name alone, with no parameter types.
                var method = AccessTools.Method(typeof(TerrainComp), name);
                if (method == null)
                {
                    Plugin.Log?.LogWarning("TerrainComp." + name + " not found: the height limit stays at 8 m there.");
                    continue;
                }
                harmony.Patch(method, transpiler: transpiler);
            }
        }

        internal static void PatchSquares(Harmony harmony)
        {
            var transpiler = new HarmonyMethod(typeof(Limits), nameof(SquareTranspiler));
            foreach (string name in new[] { "SmoothTerrain", "PaintCleared" })
            {
                // Explicit parameter types pick one overload of each method.
                var method = AccessTools.Method(typeof(TerrainComp), name, name == "SmoothTerrain"
                    ? new[] { typeof(Vector3), typeof(float), typeof(bool), typeof(float) }
                    : new[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) });
                if (method == null)
                {
                    Plugin.Log?.LogWarning("TerrainComp." + name + " not found: it stays round in square mode.");
                    continue;
                }
                harmony.Patch(method, transpiler: transpiler);
            }
        }

        /// <summary>
        /// Every ldc.r4 that is exactly 8 or -8 becomes a call to a parameterless float method,
        /// which pushes one float just as the constant did. Labels and exception blocks move to the
        /// new instruction so branches and try regions that started at the constant still start
        /// there.
        /// </summary>
        private static IEnumerable<CodeInstruction> HeightTranspiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            int changed = 0;
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Ldc_R4 && code.operand is float value && (value == 8f || value == -8f))
                {
                    var replacement = new CodeInstruction(OpCodes.Call, value > 0f ? Up : Down);
                    replacement.labels.AddRange(code.labels);
                    replacement.blocks.AddRange(code.blocks);
                    changed++;
                    yield return replacement;
                }
                else
                {
                    yield return code;
                }
            }
            // Runs only after Harmony has read the whole lazy sequence, so the count covers the
            // entire method.
            if (changed == 0) Plugin.Log?.LogWarning("No 8 m limit found in TerrainComp." + __originalMethod?.Name + " (game changed?).");
        }

        private static IEnumerable<CodeInstruction> SquareTranspiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            int changed = 0;
            foreach (var code in instructions)
            {
                // The matched instruction is edited in place, so its labels and blocks stay as
                // they are.
                if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) && code.operand is System.Reflection.MethodInfo method && method == Distance)
                {
                    code.operand = OurDistance;
                    changed++;
                }
                yield return code;
            }
            if (changed == 0) Plugin.Log?.LogWarning("No distance found in TerrainComp." + __originalMethod?.Name + ": it stays round in square mode.");
        }
    }

    // What a terrain click does: a plain piece of the game (called Piece, Hoe and Vanilla), or one of the new tools.
    internal enum OpKind : byte { Piece, Hoe = Piece, Vanilla = Piece, Smooth, Slope, Raise, Reset }

    // One terrain operation with its own shape and parameters.
    internal sealed class OpData
    {
        /// <summary>
        /// Selects the branch in Ops.Custom; Piece, Hoe and Vanilla share one value, which
        /// Doing.Prefix hands to the game's own code instead.
        /// </summary>
        public OpKind Kind;
        /// <summary>
        /// Key for the cached smooth targets: operations with the same Id reuse the targets of the
        /// first one.
        /// </summary>
        public int Id;
        public bool Square;
        /// <summary>
        /// In metres; Ops.Custom divides it by the heightmap scale to get vertices.
        /// </summary>
        public float Radius;
        public float BaseRadius;
        public float A;      // slope plane: height = A*dx + B*dz + C
        public float B;
        /// <summary>
        /// C is a world height at the clicked point; Ops.Custom subtracts the heightmap's y to
        /// compare it with local heights.
        /// </summary>
        public float C;
        /// <summary>
        /// Metres added to the current height by a Raise operation, before the height limit clamp.
        /// </summary>
        public float Delta;
        public float Strength; // mix strength for smoothing

        /// <summary>Radius of the coverage circle, corners included in square mode.</summary>
        public float Reach { get { return Square ? Radius * 1.4143f : Radius; } }
    }

    /// <summary>
    /// Typed references to private TerrainComp fields, resolved by name once; reads and writes
    /// through them act on the component's own arrays, so Ops changes its state in place.
    /// </summary>
    internal static class Terrain
    {
        internal static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Hmap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        /// <summary>
        /// Cells per side; Ops uses Width + 1 vertices per row for the height arrays and Width for
        /// the paint array.
        /// </summary>
        internal static readonly AccessTools.FieldRef<TerrainComp, int> Width = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        internal static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        internal static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        internal static readonly AccessTools.FieldRef<TerrainComp, bool[]> Modified = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        internal static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        internal static readonly AccessTools.FieldRef<TerrainComp, int> Operations = AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
        internal static readonly AccessTools.FieldRef<TerrainComp, Vector3> LastOpPoint = AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");
        internal static readonly AccessTools.FieldRef<TerrainComp, float> LastOpRadius = AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");
        internal static readonly AccessTools.FieldRef<TerrainComp, ZNetView> View = AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
    }
}

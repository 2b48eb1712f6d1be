/*
 * Does the height math for terrain operations directly on a TerrainComp's delta arrays.
 * Doing.Prefix runs before InternalDoOperation: a custom OpData operation goes to Ops.Custom and
 * the game method is skipped; a vanilla level or smooth goes to Ops.Level when strength, limit or
 * shape differ from vanilla, and its m_level and m_smooth flags are turned off so the game method
 * does not redo that work, then Postfix or Finalizer turns them back on. The thread-static
 * Ops.Square is set for the duration so the patched ShapeDistance follows the chosen shape. Smooth
 * targets and fitted planes come from world heights read through Sampler, and smooth targets are
 * cached per operation Id in static fields until Reset.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LevelStrength
{
    /// <summary>Samples world terrain heights, reusing the last heightmap found.</summary>
    internal sealed class Sampler
    {
        /// <summary>
        /// Neighbouring sample points usually fall in the same heightmap, so FindHeightmap runs
        /// only when a point leaves the cached map's square.
        /// </summary>
        private Heightmap _last;
        internal float Height(Vector3 point)
        {
            // NaN when no heightmap is found or GetWorldHeight fails; SmoothTargets and FitPlane
            // skip NaN samples.
            if (_last == null || !Inside(_last, point)) _last = Heightmap.FindHeightmap(point);
            return _last != null && _last.GetWorldHeight(point, out float height) ? height : float.NaN;
        }

        private static bool Inside(Heightmap map, Vector3 point)
        {
            // Half the side in world units, around the map's transform position; the test is
            // inclusive, so points exactly on the edge stay with this map.
            float half = map.m_width * map.m_scale * 0.5f;
            var pos = map.transform.position;
            return Mathf.Abs(point.x - pos.x) <= half && Mathf.Abs(point.z - pos.z) <= half;
        }
    }

    /// <summary>The terrain math: adjustable levelling strength, a higher height limit and square shapes.</summary>
    internal static class Ops
    {
        /// <summary>
        /// Each thread has its own value; ShapeDistance reads it inside the patched game methods.
        /// </summary>
        [ThreadStatic] internal static bool Square;
        /// <summary>
        /// Together with _smoothTargets, a one-entry cache; _smoothId only counts while
        /// _smoothTargets is not null.
        /// </summary>
        private static int _smoothId;
        private static Dictionary<long, float> _smoothTargets;

        /// <summary>
        /// Clears this thread's shape flag and drops the cached targets, so the next Smooth samples
        /// the terrain again.
        /// </summary>
        internal static void Reset()
        {
            Square = false;
            _smoothTargets = null;
        }

        /// <summary>
        /// Never below VanillaLimit, including when the setting is missing or set lower. Example: a
        /// setting of 20 gives 20.
        /// </summary>
        internal static float Limit { get { return Mathf.Max(Plugin.VanillaLimit, Plugin.MaxHeightChange?.Value ?? Plugin.VanillaLimit); } }

        internal static float Distance(int dx, int dy, bool square)
        {
            // Example: dx 3, dy 4 gives 4 when square and 5 when round; square covers the full
            // corners.
            return square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) : Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// x fills the high 32 bits and z, cast to uint, the low 32, so a negative z does not
        /// spread its sign into x's bits. Example: (1, -1) gives 0x1FFFFFFFF; distinct pairs give
        /// distinct keys.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        /// <summary>Vanilla-style level and smooth with adjustable strength, height limit and shape.</summary>
        internal static void Level(TerrainComp comp, Vector3 worldPos, float levelRadius, float smoothRadius, float power, float strength, float maxChange, bool square)
        {
            Heightmap hmap = Terrain.Hmap(comp);
            float[] levelDelta = Terrain.LevelDelta(comp), smoothDelta = Terrain.SmoothDelta(comp);
            bool[] modified = Terrain.Modified(comp);
            // With any array missing, the operation changes nothing.
            if (hmap == null || levelDelta == null || smoothDelta == null || modified == null) return;

            hmap.WorldToVertex(worldPos, out int cx, out int cz);
            // Made relative to the component's y, the frame this code compares with
            // hmap.GetHeight.
            float targetHeight = worldPos.y - comp.transform.position.y;
            float innerRadius = levelRadius / hmap.m_scale;
            float outerRadius = Mathf.Max(innerRadius, smoothRadius / hmap.m_scale);
            // Radii are in vertices, and the scan covers the larger one. Example: level 2 m,
            // smooth 4 m, scale 1 gives innerRadius 2, outerRadius 4 and a 9 × 9 scan.
            int range = Mathf.CeilToInt(outerRadius), width = Terrain.Width(comp) + 1;

            for (int z = cz - range; z <= cz + range; z++)
            {
                for (int x = cx - range; x <= cx + range; x++)
                {
                    // The square scan may reach past the grid near a border; those vertices are
                    // skipped.
                    if (x < 0 || z < 0 || x >= width || z >= width) continue;
                    float dist = Distance(x - cx, z - cz, square);
                    if (dist > outerRadius) continue;

                    float factor; // 1 inside the level radius, a strength-blended falloff outside it
                    // innerRadius is 0 when levelling is off, so there is no full-strength core
                    // then.
                    if (innerRadius > 0f && dist <= innerRadius) factor = 1f;
                    else
                    {
                        double distPerLength = dist / outerRadius;
                        // Example: dist 3, outer radius 4, power 2 gives 0.4375, and strength 0.5 lifts
                        // it to about 0.72. Strength 1 levels the whole smooth radius flat.
                        factor = Mathf.Lerp(1f - (float)Math.Pow(distPerLength, power), 1f, strength);
                    }

                    // Row-major index into the (Width + 1)-wide vertex arrays.
                    int idx = z * width + x;
                    float height = hmap.GetHeight(x, z);
                    // && binds tighter than ||, so this is the level core or any strength above 0.
                    // Pending smoothDelta is folded into levelDelta and cleared, leaving one
                    // offset per vertex, then clamped to ±maxChange. Example: height 3, target 5,
                    // factor 0.5, both deltas 0 gives levelDelta 1.
                    if (innerRadius > 0f && dist <= innerRadius || strength > 0f)
                    {
                        levelDelta[idx] += smoothDelta[idx] + (targetHeight - height) * factor;
                        smoothDelta[idx] = 0f;
                        levelDelta[idx] = Mathf.Clamp(levelDelta[idx], -maxChange, maxChange);
                    }
                    else
                    {
                        // Smooth-only vertices move part of the way toward the target, and their
                        // offset stays within ±1. Example: height 3, target 5, factor 0.25 adds
                        // 0.5.
                        smoothDelta[idx] = Mathf.Clamp(smoothDelta[idx] + (Mathf.Lerp(height, targetHeight, factor) - height), -1f, 1f);
                    }
                    modified[idx] = true;
                }
            }
        }

        /// <summary>A local operation with its own shape, limits, sample grid and blend edge.</summary>
        internal static void Custom(TerrainComp comp, Vector3 pos, OpData op)
        {
            Heightmap hmap = Terrain.Hmap(comp);
            float[] levelDelta = Terrain.LevelDelta(comp), smoothDelta = Terrain.SmoothDelta(comp);
            bool[] modified = Terrain.Modified(comp);
            if (hmap == null || levelDelta == null || smoothDelta == null || modified == null) return;

            float scale = hmap.m_scale;
            int hmapWidth = Terrain.Width(comp), width = hmapWidth + 1;
            // Radius in vertices; the scan and all distance tests use this unit.
            float radius = op.Radius / scale;
            int range = Mathf.CeilToInt(radius);
            // Read once, so every vertex of this operation shares one limit.
            float maxChange = Limit;
            hmap.WorldToVertex(pos, out int cx, out int cz);
            Vector3 origin = hmap.transform.position;
            // Only the Smooth branch reads targets, so other kinds pass null.
            Dictionary<long, float> targets = op.Kind == OpKind.Smooth ? SmoothTargets(op, pos, scale) : null;

            for (int z = cz - range; z <= cz + range; z++)
            {
                for (int x = cx - range; x <= cx + range; x++)
                {
                    if (x < 0 || z < 0 || x >= width || z >= width) continue;
                    float dist = Distance(x - cx, z - cz, op.Square);
                    if (dist > radius) continue;
                    int idx = z * width + x;
                    float height = hmap.GetHeight(x, z);
                    // World position of the vertex: the grid is centred on the heightmap's origin,
                    // with hmapWidth / 2 rounded down. Example: width 64, scale 1, x 40, origin.x
                    // 100 gives 108.
                    float posX = origin.x + (x - hmapWidth / 2) * scale, posZ = origin.z + (z - hmapWidth / 2) * scale;
                    float target;
                    switch (op.Kind)
                    {
                        case OpKind.Reset:
                            // Clears both deltas and the modified flag; continue skips the shared
                            // write below, and paint is reset after the loop.
                            levelDelta[idx] = 0f; smoothDelta[idx] = 0f; modified[idx] = false;
                            continue;
                        case OpKind.Raise:
                            // Relative to the current height, so the vertex ends up Delta higher,
                            // within the clamp.
                            target = height + op.Delta;
                            break;
                        case OpKind.Slope:
                        {
                            // Plane height at this vertex from coefficients relative to the
                            // clicked point, made local by subtracting the heightmap's y; Edge
                            // gives full weight within 75% of the radius and fades to 0 at its
                            // rim.
                            float plane = op.C + op.A * (posX - pos.x) + op.B * (posZ - pos.z) - origin.y;
                            target = Mathf.Lerp(height, plane, Edge(dist / radius));
                            break;
                        }
                        case OpKind.Smooth:
                        {
                            // The vertex's world cell forms the same key SmoothTargets stores; a
                            // cell without a target, when every sample around it was NaN, is left
                            // alone.
                            if (!targets.TryGetValue(Key(Mathf.RoundToInt(posX / scale), Mathf.RoundToInt(posZ / scale)), out float goal)) continue;
                            float ratio = dist / radius;
                            // Weight falls with the square of the distance: full strength at the
                            // centre, 0.75 × strength at half the radius, 0 at the rim.
                            target = Mathf.Lerp(height, goal - origin.y, op.Strength * (1f - ratio * ratio));
                            break;
                        }
                        // A Piece kind changes nothing here.
                        default: continue;
                    }
                    // Same folding as in Level: any smooth offset joins the level offset, and the
                    // sum is clamped to the height limit.
                    levelDelta[idx] += smoothDelta[idx] + (target - height);
                    smoothDelta[idx] = 0f;
                    levelDelta[idx] = Mathf.Clamp(levelDelta[idx], -maxChange, maxChange);
                    modified[idx] = true;
                }
            }
            // Runs after the height loop with the same radius in vertices and the same shape.
            if (op.Kind == OpKind.Reset) ResetPaint(comp, hmap, pos, radius, op.Square);
        }

        /// <summary>
        /// Smoothstep fade over the outer quarter. Example: ratio 0.875 gives t 0.5 and 1 - 0.25 ×
        /// 2 = 0.5; ratio 1 gives 0.
        /// </summary>
        private static float Edge(float ratio)
        {
            if (ratio <= 0.75f) return 1f;
            float t = Mathf.Clamp01((ratio - 0.75f) / 0.25f);
            return 1f - t * t * (3f - 2f * t);
        }

        private static void ResetPaint(TerrainComp comp, Heightmap hmap, Vector3 pos, float radius, bool square)
        {
            bool[] paint = Terrain.ModifiedPaint(comp);
            if (paint == null) return;
            // The paint grid is Width cells a row, one fewer than the height grid, and uses its own vertex mapping.
            int width = Terrain.Width(comp);
            hmap.WorldToVertexMask(pos, out int cx, out int cz);
            int r = Mathf.CeilToInt(radius);
            // Loop bounds are clamped to the paint grid, so no index falls off a side; the length
            // check below also guards a shorter array.
            for (int z = Math.Max(0, cz - r); z <= Math.Min(width - 1, cz + r); z++)
            {
                for (int x = Math.Max(0, cx - r); x <= Math.Min(width - 1, cx + r); x++)
                {
                    int idx = z * width + x;
                    if (idx >= paint.Length) continue;
                    if (Distance(x - cx, z - cz, square) <= radius) paint[idx] = false;
                }
            }
        }

        /// <summary>Soft-averaged target heights on a world-aligned grid, cached per operation id.</summary>
        private static Dictionary<long, float> SmoothTargets(OpData op, Vector3 pos, float scale)
        {
            // On a hit, pos and scale are not used, so every TerrainComp reached by the same
            // operation Id shares one set of targets.
            if (_smoothTargets != null && _smoothId == op.Id) return _smoothTargets;
            float radius = op.Radius / scale;
            int extent = Mathf.CeilToInt(radius);
            // soft is half the radius, kept between 1 and 8; margin pads the sample grid so every
            // averaging window around a covered cell stays inside it. Example: radius 6 gives
            // extent 6, soft 3, margin 9 and a 19 × 19 grid.
            int soft = Mathf.Clamp(Mathf.RoundToInt(radius * 0.5f), 1, 8), margin = extent + soft, side = 2 * margin + 1;
            // The centre is snapped to the nearest world cell, so targets line up with the world
            // grid, not with the click.
            int centerX = Mathf.FloorToInt(pos.x / scale + 0.5f), centerZ = Mathf.FloorToInt(pos.z / scale + 0.5f);
            var grid = new float[side * side];
            var map = new Sampler();
            for (int z = 0; z < side; z++)
                for (int x = 0; x < side; x++)
                    grid[z * side + x] = map.Height(new Vector3((centerX + x - margin) * scale, 0f, (centerZ + z - margin) * scale));
            var targets = new Dictionary<long, float>();
            for (int dz = -extent; dz <= extent; dz++)
            {
                for (int dx = -extent; dx <= extent; dx++)
                {
                    if (Distance(dx, dz, op.Square) > radius) continue;
                    float sum = 0f, weight = 0f;
                    for (int sz = -soft; sz <= soft; sz++)
                    {
                        for (int sx = -soft; sx <= soft; sx++)
                        {
                            // The averaging window is always round, whatever op.Square is. Weights
                            // fall linearly from soft + 1 at the centre to 1 at the window's rim,
                            // and NaN samples add nothing.
                            float dist = Mathf.Sqrt(sx * sx + sz * sz);
                            if (dist > soft) continue;
                            float value = grid[(dz + sz + margin) * side + (dx + sx + margin)];
                            if (float.IsNaN(value)) continue;
                            float w = soft + 1f - dist;
                            sum += value * w; weight += w;
                        }
                    }
                    // A cell whose samples were all NaN gets no entry.
                    if (weight > 0f) targets[Key(centerX + dx, centerZ + dz)] = sum / weight;
                }
            }
            _smoothId = op.Id;
            return _smoothTargets = targets;
        }

        /// <summary>Least-squares plane over the surface under the circle.</summary>
        internal static void FitPlane(OpData op, Vector3 pos)
        {
            var map = new Sampler();
            float radius = op.Radius, scale = 1f;
            int extent = Mathf.CeilToInt(radius);
            float centerX = Mathf.FloorToInt(pos.x / scale + 0.5f) * scale, centerZ = Mathf.FloorToInt(pos.z / scale + 0.5f) * scale;
            double n = 0, sx = 0, sz = 0, sxx = 0, szz = 0, sxz = 0, sh = 0, sxh = 0, szh = 0;
            for (int dz = -extent; dz <= extent; dz++)
            {
                for (int dx = -extent; dx <= extent; dx++)
                {
                    if (Distance(dx, dz, op.Square) > radius) continue;
                    float x = centerX + dx * scale, z = centerZ + dz * scale;
                    float h = map.Height(new Vector3(x, 0f, z));
                    if (float.IsNaN(h)) continue;
                    double lx = x - pos.x, lz = z - pos.z;
                    n += 1; sx += lx; sz += lz; sxx += lx * lx; szz += lz * lz; sxz += lx * lz; sh += h; sxh += lx * h; szh += lz * h;
                }
            }
            // Fewer than 3 samples cannot fix a plane: C becomes the clicked height, and A and B
            // are left as they were.
            if (n < 3) { op.C = pos.y; return; }
            double det = n * (sxx * szz - sxz * sxz) - sx * (sx * szz - sxz * sz) + sz * (sx * sxz - sxx * sz);
            // A near-zero determinant, for example when all samples lie on one line, gives the
            // mean height as C; A and B are left as they were.
            if (Math.Abs(det) < 1e-9) { op.C = (float)(sh / n); return; }
            double c = (sh * (sxx * szz - sxz * sxz) - sx * (sxh * szz - sxz * szh) + sz * (sxh * sxz - sxx * szh)) / det;
            double a = (n * (sxh * szz - szh * sxz) - sh * (sx * szz - sxz * sz) + sz * (sx * szh - sxh * sz)) / det;
            double b = (n * (sxx * szh - sxz * sxh) - sx * (sx * szh - sxh * sz) + sh * (sx * sxz - sxx * sz)) / det;
            op.A = (float)a; op.B = (float)b; op.C = (float)c;
        }
    }

    /// <summary>Runs custom operations in place of vanilla's, and the adjusted level and smooth for vanilla operations when strength, limit or shape differ.</summary>
    [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.InternalDoOperation))]
    internal static class Doing
    {
        /// <summary>
        /// As the last prefix, it sees the modifier flags as earlier prefixes left them.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(TerrainComp __instance, Vector3 pos, TerrainOp.Settings modifier, out int __state)
        {
            // 0 means no flags were turned off and there is nothing to restore.
            __state = 0;
            if (modifier == null) return true;
            var sending = Sending.Current;
            // A custom operation replaces the game method: Custom changes the heights, the
            // operation counter and last point and radius are updated here, and returning false
            // skips the game method.
            if (sending != null && sending.Kind != OpKind.Vanilla)
            {
                Ops.Custom(__instance, pos, sending);
                Terrain.Operations(__instance)++;
                Terrain.LastOpPoint(__instance) = pos;
                Terrain.LastOpRadius(__instance) = modifier.GetRadius();
                return false;
            }
            bool square = sending != null && sending.Square;
            Ops.Square = square;
            // Only operations that level or smooth are taken over, and a square modifier is left
            // to the game unless square mode is on.
            bool takeOver = (modifier.m_level || modifier.m_smooth) && !(modifier.m_square && !square);
            // Cultivator paint operations get strength 0 unless included by the setting; otherwise
            // the percentage becomes a 0 to 1 fraction. Example: 40 gives 0.4.
            float strength = modifier.m_paintCleared && modifier.m_paintType == TerrainModifier.PaintType.Cultivate && !Plugin.IncludeCultivator.Value
                ? 0f : Mathf.Clamp01(Plugin.Strength.Value / 100f);
            float limit = Ops.Limit;
            // With nothing different from vanilla, the game method runs untouched.
            if (!takeOver || (strength <= 0f && limit <= Plugin.VanillaLimit && !square)) return true;
            float levelRadius = modifier.m_level ? modifier.m_levelRadius : 0f;
            float smoothRadius = modifier.m_smooth ? modifier.m_smoothRadius : 0f;
            // A non-finite smooth radius is left to the game method.
            if (float.IsNaN(smoothRadius) || float.IsInfinity(smoothRadius)) return true;
            // The level offset moves the target height up or down.
            Ops.Level(__instance, pos + Vector3.up * modifier.m_levelOffset, levelRadius, smoothRadius, modifier.m_smoothPower, strength, limit, square);
            // Bit 1 records a turned-off level flag and bit 2 a smooth flag; the game method then
            // runs with both off, so it does not redo the height change.
            __state = (modifier.m_level ? 1 : 0) | (modifier.m_smooth ? 2 : 0);
            modifier.m_level = false;
            modifier.m_smooth = false;
            return true;
        }

        /// <summary>
        /// First among postfixes, so later ones see the flags restored.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(TerrainComp __instance, TerrainOp.Settings modifier, int __state)
        {
            Restore(__instance, modifier, __state);
        }

        /// <summary>
        /// The postfix does not run when the game method throws, so the flags are put back here in
        /// that case; returning the exception passes it on, and Square is cleared either way.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, TerrainComp __instance, TerrainOp.Settings modifier, int __state)
        {
            if (__exception != null) Restore(__instance, modifier, __state);
            Ops.Square = false;
            return __exception;
        }

        /// <summary>
        /// Recomputes the last operation radius with the flags back on, replacing the value set
        /// while they were off.
        /// </summary>
        private static void Restore(TerrainComp comp, TerrainOp.Settings modifier, int state)
        {
            Ops.Square = false;
            if (state == 0 || modifier == null) return;
            if ((state & 1) != 0) modifier.m_level = true;
            if ((state & 2) != 0) modifier.m_smooth = true;
            Terrain.LastOpRadius(comp) = modifier.GetRadius();
        }
    }
}

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.IO;
using UnityEngine;

namespace LevelStrength
{
    public partial class Plugin : FentetorModule
    {
        private const string TerrainToolsGuid = "Searica.Valheim.TerrainTools";
        private const float VanillaMaxLevelDelta = 8f; // TerrainComp.m_maxLevelDelta

        private static ManualLogSource _log = null!;

        private static ConfigEntry<int> _strength = null!;
        private static ConfigEntry<float> _maxHeightChange = null!;
        private static ConfigEntry<bool> _includeCultivator = null!;

        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Hmap
            = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, int> Width
            = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta
            = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta
            = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> Modified
            = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, float> LastOpRadius
            = AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");

        // Inside the level radius the ground is levelled fully, as the game does. The slider
        // only changes the outer ring beyond it.
        // When the operation has no inner circle at all (level radius 0), the slider applies
        // across the whole circle, flattening the smooth curve into a flat-topped mound.

        // Prefix does the custom work and then turns m_level and m_smooth off, so the game skips
        // its own level and smooth code.
        // The postfix puts the modifier back the way the game found it and sets m_lastOpRadius
        // from it again.
        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.InternalDoOperation))]
        private static class DoOperationPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(TerrainComp __instance, Vector3 pos, TerrainOp.Settings? modifier, out int __state)
            {
                // A zero state tells Restore that the prefix changed nothing, so every early
                // return below leaves the modifier alone.
                __state = 0;
                // Square operations and those that neither level nor smooth go to the game
                // unchanged.
                if (modifier == null || modifier.m_square || (!modifier.m_level && !modifier.m_smooth))
                {
                    return;
                }
                // A cultivator is told apart by clearing paint with the Cultivate type; unless the
                // option is on, it keeps the game's own smoothing.
                if (!_includeCultivator.Value && modifier.m_paintCleared && modifier.m_paintType == TerrainModifier.PaintType.Cultivate)
                {
                    return;
                }

                float strength = Mathf.Clamp01(_strength.Value / 100f);
                // The range can never fall below the game's 8 m, even if the config file holds a
                // smaller value.
                float maxChange = Mathf.Max(VanillaMaxLevelDelta, _maxHeightChange.Value);
                // Game default with nothing changed: do not touch anything, vanilla terrain keeps
                // exactly its own code path. An enlarged change range still needs the code below,
                // so it stays on even at strength 0.
                if (strength <= 0f && maxChange <= VanillaMaxLevelDelta)
                {
                    return;
                }
                // A disabled part counts as radius 0, so a smooth-only operation has no inner
                // circle and a level-only one has no ring.
                float levelRadius = modifier.m_level ? modifier.m_levelRadius : 0f;
                float smoothRadius = modifier.m_smooth ? modifier.m_smoothRadius : 0f;
                // A NaN or infinite radius would make the loop range meaningless, so the operation
                // is handed back before anything is written.
                if (float.IsNaN(smoothRadius) || float.IsInfinity(smoothRadius))
                {
                    return; // Let the game handle it.
                }

                _log.LogDebug($"Levelling: level radius {levelRadius:0.##}, smooth radius {smoothRadius:0.##}, strength {strength:P0}, max change {maxChange:0.#} m");
                // Same centre the game levels around with m_levelOffset lift.
                Level(__instance, pos + Vector3.up * modifier.m_levelOffset, levelRadius, smoothRadius,
                    modifier.m_smoothPower, strength, maxChange);

                // Bit 1 records m_level and bit 2 records m_smooth, so only the flags that were on
                // get turned back on.
                __state = (modifier.m_level ? 1 : 0) | (modifier.m_smooth ? 2 : 0);
                modifier.m_level = false;
                modifier.m_smooth = false;
            }

            /// <summary>
            /// Running first among postfixes puts the flags back before other mods' postfixes read
            /// the modifier.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(TerrainComp __instance, TerrainOp.Settings? modifier, int __state)
            {
                Restore(__instance, modifier, __state);
            }

            private static Exception Finalizer(Exception __exception, TerrainComp __instance, TerrainOp.Settings? modifier, int __state)
            {
                // If something threw, put the modifier back anyway.
                if (__exception != null)
                {
                    Restore(__instance, modifier, __state);
                }
                return __exception;
            }

            private static void Restore(TerrainComp comp, TerrainOp.Settings? modifier, int state)
            {
                if (state == 0)
                {
                    return;
                }
                if ((state & 1) != 0)
                {
                    modifier!.m_level = true;
                }
                if ((state & 2) != 0)
                {
                    modifier!.m_smooth = true;
                }
                // The game takes this radius from the modifier; with both flags off during the
                // call it would come out wrong, so it is set again after they are back.
                LastOpRadius(comp) = modifier!.GetRadius();
            }
        }

        private static void Level(TerrainComp comp, Vector3 worldPos, float levelRadius, float smoothRadius, float power, float strength, float maxChange)
        {
            Heightmap hmap = Hmap(comp);
            float[] levelDelta = LevelDelta(comp);
            float[] smoothDelta = SmoothDelta(comp);
            bool[] modified = Modified(comp);
            if (hmap == null || levelDelta == null || smoothDelta == null || modified == null)
            {
                return;
            }

            hmap.WorldToVertex(worldPos, out int cx, out int cy);
            // The level height is local to this terrain component, matching what GetHeight
            // returns.
            float levelY = worldPos.y - comp.transform.position.y;
            // levelRadius 0 means no inner circle.
            float levelRadiusVerts = levelRadius / hmap.m_scale;
            // With a level radius of 2 m, a smooth radius of 5 m and a scale of 1, maxRadius is 5
            // vertices and the loop covers an 11 by 11 square.
            float maxRadius = Mathf.Max(levelRadiusVerts, smoothRadius / hmap.m_scale);
            int range = Mathf.CeilToInt(maxRadius);
            // The height grid has one more vertex than cells per side; width is both the bound and
            // the row stride of the index.
            int width = Width(comp) + 1;
            Vector2 center = new Vector2(cx, cy);

            for (int j = cy - range; j <= cy + range; ++j)
            {
                for (int i = cx - range; i <= cx + range; ++i)
                {
                    // An operation near the edge of this terrain component reaches past its grid;
                    // those vertices are skipped.
                    if (i < 0 || j < 0 || i >= width || j >= width)
                    {
                        continue;
                    }
                    float dist = Vector2.Distance(center, new Vector2(i, j));
                    if (dist > maxRadius)
                    {
                        continue;
                    }
                    // How much to blend toward the level height: fully in the middle while
                    // dist <= radius, then the smooth curve on the outer ring.
                    float blendStart;
                    if (levelRadiusVerts > 0f && dist <= levelRadiusVerts)
                    {
                        blendStart = 1f;
                    }
                    else
                    {
                        float t = dist / maxRadius;
                        // With t = 0.5, power 2 and strength 0.5, the curve gives 0.75 and the
                        // blend 0.875; strength 1 gives 1 everywhere.
                        blendStart = Mathf.Lerp(1f - Mathf.Pow(t, power), 1f, strength);
                    }
                    int index = j * width + i;
                    float terrainHeight = hmap.GetHeight(i, j);
                    // The level branch is used inside the inner circle or whenever strength is
                    // above 0; only strength 0 in the ring takes the smooth branch.
                    if (levelRadiusVerts > 0f && dist <= levelRadiusVerts || strength > 0f)
                    {
                        // Single destination: whatever earlier passes did plus a full level blend.
                        levelDelta[index] += smoothDelta[index] + (levelY - terrainHeight) * blendStart;
                        // The smooth delta is folded into the level delta, so a vertex holds one
                        // kind of change and it is not counted twice.
                        smoothDelta[index] = 0f;
                        // Cap the total change at maxChange.
                        levelDelta[index] = Mathf.Clamp(levelDelta[index], -maxChange, maxChange);
                    }
                    else
                    {
                        // strength == 0 in the ring: move the current blended target toward the
                        // level height, kept within one meter.
                        float currentTarget = Mathf.Lerp(terrainHeight, levelY, blendStart);
                        // The one-meter cap matches the hoe's own limit described in the config
                        // text.
                        smoothDelta[index] = Mathf.Clamp(smoothDelta[index] + (currentTarget - terrainHeight), -1f, 1f);
                    }
                    // Marking the vertex makes the game rebuild and save it.
                    modified[index] = true;
                }
            }
        }
    }
}

/*
 * Hides the snow overlay on building pieces that stand under cover, and keeps it on the open
 * parts. Pieces are tracked when they have snow-layer mesh renderers, or, in the Mountain and Deep
 * North biomes, renderers whose materials carry the snow shader keyword. Tracked pieces go through
 * a work queue that Update drains within a 1 ms budget. Cells near a built or removed piece are
 * re-queued once changes have settled, and pieces near the player are re-queued every 30 s. Check
 * samples points on a piece and casts down from above them to find cover. It then cuts covered
 * triangles out of the snow layers, hides or shows whole layers, or swaps painted materials for
 * copies without snow. Scratch lists, caches and the _gap setting are static and shared, so only
 * one check runs at a time, and OnDestroy puts every mesh, renderer and material back.
 */
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace SnowUnderRoofs
{
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// Cached shader property ID, so materials can set their _AddSnow float without a string
        /// lookup each time.
        /// </summary>
        private static readonly int AddSnow = Shader.PropertyToID("_AddSnow");

        /// <summary>
        /// Milliseconds per frame that Update may spend running Check on queued pieces.
        /// </summary>
        private const float BudgetMs = 1f;
        /// <summary>
        /// The sweep re-queues pieces within SweepRange metres of the local player every
        /// SweepSeconds, without forcing a re-apply.
        /// </summary>
        private const float SweepSeconds = 30f;
        private const float SweepRange = 90f;

        /// <summary>
        /// Cell is the side of the square grid cells used to mark changes. Settle is how many
        /// seconds after the last change the marked cells are acted on.
        /// </summary>
        private const float Cell = 8f;
        private const float Settle = 1f;

        /// <summary>
        /// Casts start this far above a sample point and run straight down to it.
        /// </summary>
        private const float Height = 60f;
        private const float CastRadius = 0.05f;
        /// <summary>
        /// A snow layer whose fitted plane normal has an absolute y below this is steep (tilted
        /// more than about 45.6 degrees) and is left whole.
        /// </summary>
        private const float FlatEnough = 0.7f;
        /// <summary>
        /// Air gap used when sampling painted snow on steep pieces, so parts just above the piece
        /// don't count as a roof.
        /// </summary>
        private const float SteepGap = 1.5f;
        /// <summary>
        /// A collider tagged leaky counts as a roof only if both horizontal extents reach this
        /// size, or if it is close enough (see RestOn).
        /// </summary>
        private const float MinWide = 0.9f;
        /// <summary>
        /// A narrow leaky collider whose bottom is more than this above the sample point is
        /// ignored.
        /// </summary>
        private const float RestOn = 0.5f;
        private const string Keyword = "_ADDSNOW_ON";

        private static ConfigEntry<bool> _cut;
        private static ConfigEntry<bool> _paint;
        private static int _mask;

        private void Awake()
        {
            // Changing either setting re-queues every tracked piece with force, so the whole world
            // is redone.
            _cut = Config.Bind("General", "Cut snow at the roof edge", true, "A beam, floor or wall only partly under a roof (a beam through a wall, a floor under the eaves) keeps its snow layer on the outside part only. Off: it keeps all of it, or loses all of it when it is mostly covered.");
            _cut.SettingChanged += (_, __) => Recheck();
            _paint = Config.Bind("General", "Painted snow too", true, "Also takes off the snow that some materials paint on top surfaces in the mountains and the Deep North (iron beams and poles, stone fences, the stone portal, log walls, ...), on pieces mostly under a roof.");
            _paint.SettingChanged += (_, __) => Recheck();
            // Casts hit pieces, static geometry and terrain, so an overhang of terrain can also
            // cover a piece.
            _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            Floors.Bind(Config);
            PatchModule(typeof(Plugin));
            PatchModule(typeof(Floors));
            // Pieces that already exist when the plugin starts are tracked here, because the Awake
            // patch only sees pieces created later.
            foreach (WearNTear wear in FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
                Track(wear);
        }

        private void OnDestroy()
        {
            // Originals are put back before the created meshes and materials are destroyed, so no
            // renderer is left pointing at a destroyed object.
            foreach (Tracked t in All.Values)
                Restore(t);
            foreach (var mat in NoSnow.Values)
                if (mat != null) Destroy(mat);
            foreach (var s in Cuts.Values)
                if (s.Mesh != null) Destroy(s.Mesh);
            Cuts.Clear();
            All.Clear();
            Work.Clear();
            Dirty.Clear();
            NoSnow.Clear();
            WideSeen.Clear();
        }

        // Flick "Cut snow at the roof edge" and the whole world shows the difference, not just new builds.
        private static void Recheck()
        {
            foreach (Tracked t in All.Values)
                Enqueue(t, true);
        }

        /// <summary>
        /// Hit buffer for the downward casts; a cast reports at most 256 hits.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[256];
        /// <summary>
        /// One entry per tracked piece, and only pieces with a snow layer or painted snow get one.
        /// </summary>
        private static readonly Dictionary<WearNTear, Tracked> All = new Dictionary<WearNTear, Tracked>();
        /// <summary>
        /// Pending checks. Tracked.Queued keeps a piece from being in the queue twice.
        /// </summary>
        private static readonly Queue<Tracked> Work = new Queue<Tracked>();
        /// <summary>
        /// Packed cell keys from CellOf for places where a piece was added or removed.
        /// </summary>
        private static readonly HashSet<long> Dirty = new HashSet<long>();
        /// <summary>
        /// Cut meshes keyed by original mesh ID and kept-triangle bitmask, so pieces with the same
        /// mesh and the same cover share one mesh. SharedCut.Users counts the layers using it.
        /// </summary>
        private static readonly Dictionary<string, SharedCut> Cuts = new Dictionary<string, SharedCut>();
        /// <summary>
        /// One snow-free copy per source material, made by NoSnowCopy.
        /// </summary>
        private static readonly Dictionary<Material, Material> NoSnow = new Dictionary<Material, Material>();
        /// <summary>
        /// Cache of whether a material carries the snow keyword. Copies are stored as false so they
        /// are never treated again.
        /// </summary>
        private static readonly Dictionary<Material, bool> Paints = new Dictionary<Material, bool>();
        /// <summary>
        /// Triangle indices and centroids per mesh, computed once by DataOf.
        /// </summary>
        private static readonly Dictionary<Mesh, MeshData> Meshes = new Dictionary<Mesh, MeshData>();
        /// <summary>
        /// Cover results keyed by the sample point rounded to 0.2 units. Apply clears it at the
        /// start of each layer.
        /// </summary>
        private static readonly Dictionary<Vector3Int, bool> Seen = new Dictionary<Vector3Int, bool>();
        /// <summary>
        /// Shared scratch lists. Samples, PaintSamples and GridOver fill Points and Mask reads
        /// them, so these calls must not interleave.
        /// </summary>
        private static readonly List<Vector3> Points = new List<Vector3>();
        private static readonly List<Vector3> World = new List<Vector3>();
        private static readonly List<int> Order = new List<int>();
        private static readonly Stopwatch Clock = new Stopwatch();
        /// <summary>
        /// Wide results keyed by collider instance ID.
        /// </summary>
        private static readonly Dictionary<int, bool> WideSeen = new Dictionary<int, bool>();
        private static float _dirtySince;
        private static float _nextSweep;
        /// <summary>
        /// Read by Above. Check sets it before each Mask call and resets it to zero afterwards.
        /// </summary>
        private static float _gap;            // How much air to leave between a piece and what is over it.
        /// <summary>
        /// The reflection lookup for Remerge runs once; the two fields stay null when the type or
        /// its members are not found.
        /// </summary>
        private static bool _mergeRenderLooked;
        private static System.Collections.IDictionary _mergeRenderPieces;
        private static System.Reflection.MethodInfo _mergeRenderRemove;

        // ------------------------------------------------------------------- Tracking

        private static bool SnowyBiome(Vector3 p)
        {
            // Before the world generator exists no biome is known, so no painted snow is tracked
            // for pieces seen then.
            if (WorldGenerator.instance == null)
                return false;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false);
            return biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain;
        }

        private static bool PaintsSnow(Material m)
        {
            if (m == null)
                return false;
            // The keyword test runs once per material and is cached in Paints.
            if (!Paints.TryGetValue(m, out bool paints))
                Paints[m] = paints = Array.IndexOf(m.shaderKeywords, Keyword) >= 0;
            return paints;
        }

        private static bool Valid(WearNTear wear)
        {
            // Only pieces with a valid network view are handled; null or destroyed pieces fail
            // here.
            ZNetView view = wear != null ? wear.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid();
        }

        private static void Track(WearNTear wear)
        {
            if (wear == null || All.ContainsKey(wear) || !Valid(wear))
                return;

            // Pieces with a Rigidbody above them in the hierarchy are never tracked.
            if (wear.GetComponentInParent<Rigidbody>() != null)
                return;

            var tracked = new Tracked { Wear = wear };
            AddLayers(tracked);

            if (SnowyBiome(wear.transform.position))
            {
                var paints = new List<Paint>();
                // Inactive children are included. Particle renderers and the three snow-layer
                // renderers are skipped, since the layers are handled by AddLayers.
                foreach (Renderer r in wear.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || IsLayer(wear, r)) continue;
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (!PaintsSnow(m)) continue;
                        // One Paint per renderer: the break stops after its first snow-painting
                        // material, and SetPaint later treats all of that renderer's materials.
                        paints.Add(new Paint { Renderer = r });
                        break;
                    }
                }
                if (paints.Count > 0) tracked.Paints = paints.ToArray();
            }

            // Pieces with nothing to change are not stored. SnowChanged calls Track again later,
            // so a piece that gains snow can still join.
            if (tracked.Layers == null && tracked.Paints == null) return;
            // Steepness is measured once, when the piece is first tracked.
            tracked.Steep = IsSteep(wear);
            All[wear] = tracked;
            Enqueue(tracked, true);
        }

        private static bool IsLayer(WearNTear wear, Renderer r)
        {
            return r == wear.m_snow || r == wear.m_snowWorn || r == wear.m_snowBroken;
        }

        private static void AddLayers(Tracked t)
        {
            WearNTear wear = t.Wear;
            // Layers are only built once, and only while snow is shown (buildup over 0.25). Until
            // then Layers stays null and SnowChanged tries again.
            if (t.Layers != null || wear.m_snow == null || wear.m_snowBuildup <= 0.25f)
                return;

            var layers = new List<Layer>();
            foreach (MeshRenderer r in new[] { wear.m_snow, wear.m_snowWorn, wear.m_snowBroken })
            {
                MeshFilter filter = r != null ? r.GetComponent<MeshFilter>() : null;
                if (filter == null || filter.sharedMesh == null) continue;
                // Original keeps the mesh the renderer had, so UseOriginal can always put it back.
                layers.Add(new Layer { Renderer = r, Filter = filter, Original = filter.sharedMesh });
            }
            if (layers.Count > 0) t.Layers = layers.ToArray();
        }

        private static void Enqueue(Tracked t, bool again)
        {
            // Force is raised even when the piece is already queued, so a pending non-forced check
            // becomes a forced one.
            if (again)
                t.Force = true;
            if (t.Queued)
                return;
            t.Queued = true;
            Work.Enqueue(t);
        }

        private static long CellOf(Vector3 p)
        {
            // Packs the x cell into the high 32 bits and the z cell into the low ones. The uint
            // cast stops a negative z from filling the high bits. Example: p = (20, y, -3) gives
            // cells 2 and -1, so the key is (2 << 32) ^ 0xFFFFFFFF.
            return (long)Mathf.FloorToInt(p.x / Cell) << 32 ^ (uint)Mathf.FloorToInt(p.z / Cell);
        }

        private static void MarkDirty(Vector3 p)
        {
            Dirty.Add(CellOf(p));
            // Every new mark restarts the settle timer, so a burst of building is handled once,
            // Settle seconds after its last change.
            _dirtySince = Time.time;
        }

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        [HarmonyPostfix]
        private static void PieceAwake(WearNTear __instance)
        {
            if (!Valid(__instance))
                return;
            Track(__instance);
            // A new piece may roof its neighbours, so its cell is marked and nearby pieces get
            // checked again.
            MarkDirty(__instance.transform.position);
        }

        [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
        [HarmonyPrefix]
        private static void PieceGone(WearNTear __instance)
        {
            if (!All.TryGetValue(__instance, out Tracked t))
                return;
            All.Remove(__instance);
            // Only the shared cut meshes are released here. The piece's own renderers go away with
            // it.
            foreach (Layer layer in t.Layers ?? new Layer[0])
                Release(layer);
            // Removing a piece may uncover its neighbours, so they are checked again.
            MarkDirty(__instance.transform.position);
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSnowVisual")]
        [HarmonyPostfix]
        private static void SnowChanged(WearNTear __instance)
        {
            if (!All.TryGetValue(__instance, out Tracked t))
            {
                // Pieces that had no snow at Awake are picked up here, once the game updates their
                // snow.
                Track(__instance);
                return;
            }
            bool shown = __instance.m_snowBuildup > 0.25f;
            // Nothing to do when visibility is unchanged, unless snow is shown and no layers have
            // been built yet; then AddLayers gets another try.
            if (shown == t.Shown && (t.Layers != null || !shown))
                return;
            t.Shown = shown;
            AddLayers(t);
            Enqueue(t, true);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || All.Count == 0)
                return;

            // Once changes have settled, every piece in a marked cell or one of its eight
            // neighbours is forced. Example: a piece at x = 17 is in cell 2, so a mark in cell 1,
            // 2 or 3 reaches it.
            if (Dirty.Count > 0 && Time.time - _dirtySince >= Settle)
            {
                foreach (Tracked t in All.Values)
                {
                    if (t.Wear == null) continue;
                    Vector3 pos = t.Wear.transform.position;
                    int cx = Mathf.FloorToInt(pos.x / Cell);
                    int cz = Mathf.FloorToInt(pos.z / Cell);
                    // Testing t.Force here ends both loops once the piece is queued, and skips
                    // pieces that are already forced.
                    for (int dx = -1; dx <= 1 && !t.Force; dx++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (Dirty.Contains((long)(cx + dx) << 32 ^ (uint)(cz + dz)))
                            {
                                Enqueue(t, true);
                                break;
                            }
                        }
                    }
                }
                Dirty.Clear();
            }

            // Sweep checks are not forced, so Check only re-applies when the cover mask has
            // changed.
            if (Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + SweepSeconds;
                Vector3 here = player.transform.position;
                foreach (Tracked t in All.Values)
                {
                    if (t.Wear == null) continue;
                    if ((t.Wear.transform.position - here).sqrMagnitude < SweepRange * SweepRange)
                        Enqueue(t, false);
                }
            }

            Clock.Restart();
            // At least one piece is checked per frame while the queue is non-empty, because the
            // clock starts near zero.
            while (Work.Count > 0 && Clock.Elapsed.TotalMilliseconds < BudgetMs)
            {
                Tracked t = Work.Dequeue();
                t.Queued = false;
                if (t.Wear == null) continue;
                try
                {
                    Check(t);
                }
                catch (Exception e)
                {
                    Logger.LogWarning(Utils.GetPrefabName(t.Wear.gameObject) + ": " + e.Message);
                }
            }
        }

        private static bool Under(Transform t, Transform own)
        {
            // True when the collider belongs to the piece itself or one of its children; those
            // never count as cover.
            for (; t != null; t = t.parent)
                if (t == own)
                    return true;
            return false;
        }

        private static bool Above(Transform own, Vector3 p)
        {
            Vector3 from = p + Vector3.up * Height;
            // A thin sphere moves from Height above the point down to just above it. The hits are
            // not sorted, so the loop below accepts any qualifying hit, not the nearest.
            int count = Physics.SphereCastNonAlloc(from, CastRadius, Vector3.down, Hits, Height - CastRadius, _mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = Hits[i].collider;
                if (c == null || Under(c.transform, own)) continue;
                // With a gap, a hit whose contact height is below p.y + _gap is ignored. Example:
                // p.y = 10, _gap = 1.5, distance 49 gives contact y = 11, which is under 11.5, so
                // it doesn't count. Hits at distance 0 (overlapping at the start) skip this test.
                if (_gap > 0f && Hits[i].distance > 0f && from.y - Hits[i].distance < p.y + _gap) continue;
                // A narrow leaky collider counts only when no gap is used and its bottom is within
                // RestOn of the point.
                if (c.gameObject.CompareTag("leaky") && !Wide(c))
                {
                    if (_gap > 0f) continue;
                    if (c.bounds.min.y > p.y + RestOn) continue;
                }
                return true;
            }
            return false;
        }

        private static bool Wide(Collider c)
        {
            // Cached per collider, so each collider is measured once even if it moves later.
            int id = c.GetInstanceID();
            if (WideSeen.TryGetValue(id, out bool wide))
                return wide;

            Vector3 size;
            if (c is BoxCollider box)
                size = box.size;
            else if (c is MeshCollider meshCollider && meshCollider.sharedMesh != null)
                size = meshCollider.sharedMesh.bounds.size;
            else
            {
                // Only box and mesh colliders can be measured; any other shape is never wide.
                WideSeen[id] = false;
                return false;
            }

            Transform t = c.transform;
            Vector3 scale = t.lossyScale;
            float[] extent = { Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), Mathf.Abs(size.z * scale.z) };
            float[] upness = { Mathf.Abs(t.right.y), Mathf.Abs(t.up.y), Mathf.Abs(t.forward.y) };
            // The vertical axis is the collider's local axis that points most nearly up or down in
            // world space.
            int vertical = upness[0] >= upness[1] && upness[0] >= upness[2] ? 0 : upness[1] >= upness[2] ? 1 : 2;
            wide = true;
            // Both other axes must reach MinWide and be longer than the vertical extent. Example:
            // an unrotated 2 x 0.2 x 2 box is wide; a 4 x 0.2 x 0.2 beam is not, because one axis
            // is 0.2.
            for (int axis = 0; axis < 3; axis++)
            {
                if (axis == vertical) continue;
                if (extent[axis] < MinWide || extent[axis] <= extent[vertical])
                    wide = false;
            }
            WideSeen[id] = wide;
            return wide;
        }

        private static bool AboveNear(Transform own, Vector3 p)
        {
            // Rounds to a 0.2-unit grid. Example: (1.03, 2.11, 0.49) becomes (5, 11, 2), so
            // triangle centres that close share one cast.
            var key = new Vector3Int(Mathf.RoundToInt(p.x * 5f), Mathf.RoundToInt(p.y * 5f), Mathf.RoundToInt(p.z * 5f));
            if (Seen.TryGetValue(key, out bool above))
                return above;
            Seen[key] = above = Above(own, p);
            return above;
        }

        private static void Check(Tracked t)
        {
            WearNTear wear = t.Wear;
            Transform own = wear.transform;
            // Force is used up here; a later sweep check re-applies only if the mask differs.
            bool force = t.Force;
            t.Force = false;
            t.Shown = wear.m_snowBuildup > 0.25f;
            // -1 means the snow layers gave no cover figure, so paints measure their own.
            float cover = -1f;

            if (t.Layers != null)
            {
                // When snow is hidden by the game or the layer is steep, the full layers are
                // restored. LayerMask = -1 makes the next check re-apply.
                if (!t.Shown || t.Steep)
                {
                    foreach (Layer layer in t.Layers)
                        Show(layer);
                    t.LayerMask = -1;
                }
                else
                {
                    Layer first = t.Layers[0];
                    // Layers use no gap: anything above the sample point counts.
                    _gap = 0f;
                    Samples(first);
                    // The mask is taken from the first layer's samples only, and decides whether
                    // all layers are re-applied.
                    int mask = Mask(own);
                    if (force || mask != t.LayerMask)
                    {
                        t.LayerMask = mask;
                        foreach (Layer layer in t.Layers)
                        {
                            float layerCover = Apply(wear, layer);
                            // The first layer's cover figure is stored and later stands for the
                            // piece when deciding on paints.
                            if (layer == first)
                                t.LayerCover = layerCover;
                        }
                    }
                    cover = t.LayerCover;
                }
            }

            if (t.Paints != null)
            {
                // With the setting off, off stays false and any removed paint is put back.
                bool off = false;
                if (_paint.Value)
                {
                    if (cover < 0f)
                    {
                        // Paints measure their own cover only when no layer gave one. Steep pieces
                        // use SteepGap here.
                        _gap = t.Steep ? SteepGap : 0f;
                        PaintSamples(t);
                        int mask = Mask(own);
                        if (force || mask != t.PaintMask)
                        {
                            t.PaintMask = mask;
                            int covered = 0;
                            for (int i = 0; i < Points.Count; i++)
                                if ((mask & 1 << i) != 0)
                                    covered++;
                            // Cover is the share of covered sample points; with no samples it is
                            // 0, so the paint stays.
                            t.PaintCover = Points.Count > 0 ? (float)covered / Points.Count : 0f;
                        }
                        cover = t.PaintCover;
                        _gap = 0f;
                    }
                    // Paint is removed when at least half the piece is covered, e.g. 5 of 9 points
                    // (0.56).
                    off = cover >= 0.5f;
                }
                bool changed = false;
                foreach (Paint paint in t.Paints)
                    changed |= SetPaint(paint, off);
                // Remerge runs only when some renderer's materials actually changed.
                if (changed)
                    Remerge(wear);
            }
        }

        private static void Remerge(WearNTear wear)
        {
            if (!_mergeRenderLooked)
            {
                _mergeRenderLooked = true;
                // The type is looked up by name. If it is missing, or Remove doesn't take three
                // parameters, Remerge does nothing from then on.
                Type type = AccessTools.TypeByName("PerfMod.MergeRender");
                _mergeRenderPieces = type != null ? AccessTools.Field(type, "s_pieces")?.GetValue(null) as System.Collections.IDictionary : null;
                _mergeRenderRemove = type != null ? AccessTools.Method(type, "Remove") : null;
                if (_mergeRenderRemove != null && _mergeRenderRemove.GetParameters().Length != 3)
                    _mergeRenderRemove = null;
            }
            // Only pieces present in that type's static dictionary are passed on.
            if (_mergeRenderPieces == null || _mergeRenderRemove == null || !_mergeRenderPieces.Contains(wear))
                return;
            try
            {
                _mergeRenderRemove.Invoke(null, new object[] { _mergeRenderPieces[wear], "Snow Under Roofs material", 0.5f });
            }
            catch (Exception)
            {
                // A failed call turns further calls off for the rest of the session.
                _mergeRenderRemove = null;
            }
        }

        private static int Mask(Transform own)
        {
            int mask = 0;
            // At most 31 points are cast, so bit 31 is never set and a real mask can never equal
            // the -1 meaning "not measured".
            for (int i = 0; i < Points.Count && i < 31; i++)
                if (Above(own, Points[i]))
                    mask |= 1 << i;
            return mask;
        }

        private static MeshData DataOf(Mesh mesh)
        {
            if (Meshes.TryGetValue(mesh, out MeshData data))
                return data;
            // For each submesh, Centers[s][i] is the local-space centroid of triangle i, made of
            // Triangles[s][3i..3i+2]. Callers only pass readable meshes.
            data = new MeshData { Triangles = new int[mesh.subMeshCount][], Centers = new Vector3[mesh.subMeshCount][] };
            Vector3[] vertices = mesh.vertices;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] tris = mesh.GetTriangles(s);
                var centers = new Vector3[tris.Length / 3];
                for (int i = 0; i < centers.Length; i++)
                    centers[i] = (vertices[tris[i * 3]] + vertices[tris[i * 3 + 1]] + vertices[tris[i * 3 + 2]]) / 3f;
                data.Triangles[s] = tris;
                data.Centers[s] = centers;
            }
            Meshes[mesh] = data;
            return data;
        }

        private static void GridOver(Bounds b)
        {
            // A 3 x 3 grid over the top face of the bounds at 15%, 50% and 85% of each side.
            // Example: x from 0 to 10 gives 1.5, 5 and 8.5.
            for (int x = 0; x < 3; x++)
                for (int z = 0; z < 3; z++)
                    Points.Add(new Vector3(Mathf.Lerp(b.min.x, b.max.x, 0.15f + 0.35f * x), b.max.y, Mathf.Lerp(b.min.z, b.max.z, 0.15f + 0.35f * z)));
        }

        private static void Samples(Layer layer)
        {
            Points.Clear();
            // Vertices of an unreadable mesh can't be read, so the renderer bounds are sampled
            // instead.
            if (!layer.Original.isReadable)
            {
                GridOver(layer.Renderer.bounds);
                return;
            }
            MeshData data = DataOf(layer.Original);
            Matrix4x4 toWorld = layer.Renderer.transform.localToWorldMatrix;
            World.Clear();
            foreach (Vector3[] centers in data.Centers)
                foreach (Vector3 c in centers)
                    World.Add(toWorld.MultiplyPoint3x4(c));
            // An empty mesh leaves Points empty, so Mask returns 0.
            if (World.Count == 0)
                return;

            Vector3 min = World[0];
            Vector3 max = World[0];
            foreach (Vector3 p in World)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            // Samples run along the longer horizontal side of the layer.
            bool alongX = max.x - min.x >= max.z - min.z;

            Order.Clear();
            for (int i = 0; i < World.Count; i++)
                Order.Add(i);
            Order.Sort((a, b) => (alongX ? World[a].x : World[a].z).CompareTo(alongX ? World[b].x : World[b].z));
            // Seven centroids spread evenly in sorted order. Example: 13 centroids give indices 0,
            // 2, 4, 6, 8, 10 and 12.
            for (int i = 0; i < 7; i++)
                Points.Add(World[Order[(int)Math.Round(i / 6d * (Order.Count - 1))]]);
            // Two more points at both ends across the short side, 9 in total, which stays under
            // the 31-bit mask limit.
            Order.Sort((a, b) => (alongX ? World[a].z : World[a].x).CompareTo(alongX ? World[b].z : World[b].x));
            Points.Add(World[Order[0]]);
            Points.Add(World[Order[Order.Count - 1]]);
        }

        private static void PaintSamples(Tracked t)
        {
            Points.Clear();
            bool any = false;
            Bounds bounds = default(Bounds);
            foreach (Paint paint in t.Paints)
            {
                Renderer r = paint.Renderer;
                // Disabled or inactive paint renderers are left out. If none is left, Points stays
                // empty and cover is 0.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                    bounds.Encapsulate(r.bounds);
            }
            if (any)
                GridOver(bounds);
        }

        private static bool IsSteep(WearNTear wear)
        {
            MeshRenderer snow = wear.m_snow;
            MeshFilter filter = snow != null ? snow.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            // A snow layer without a readable mesh is never steep.
            if (mesh == null || !mesh.isReadable)
                return false;
            MeshData data = DataOf(mesh);
            Matrix4x4 toWorld = snow.transform.localToWorldMatrix;
            World.Clear();
            foreach (Vector3[] centers in data.Centers)
                foreach (Vector3 c in centers)
                    World.Add(toWorld.MultiplyPoint3x4(c));
            // The fitted normal's sign is arbitrary, so only its absolute y is compared.
            return Mathf.Abs(PlaneNormal(World).y) < FlatEnough;
        }

        private static Vector3 PlaneNormal(List<Vector3> points)
        {
            // Fewer than three points define no plane, so flat is assumed.
            if (points.Count < 3)
                return Vector3.up;
            Vector3 mean = Vector3.zero;
            foreach (Vector3 p in points)
                mean += p;
            mean /= points.Count;

            // Sums for the symmetric covariance matrix of the points around their mean.
            double xx = 0d, xy = 0d, xz = 0d, yy = 0d, yz = 0d, zz = 0d;
            foreach (Vector3 p in points)
            {
                Vector3 d = p - mean;
                xx += d.x * d.x;
                xy += d.x * d.y;
                xz += d.x * d.z;
                yy += d.y * d.y;
                yz += d.y * d.z;
                zz += d.z * d.z;
            }
            // The two directions of greatest spread lie in the best-fit plane, so their cross
            // product is its normal. A near-zero product (points on a line) falls back to up.
            Vector3 first = Spread(xx, xy, xz, yy, yz, zz, new Vector3(1f, 0.1f, 0.3f), Vector3.zero);
            Vector3 second = Spread(xx, xy, xz, yy, yz, zz, new Vector3(0.3f, 0.1f, 1f), first);
            Vector3 normal = Vector3.Cross(first, second);
            return normal.sqrMagnitude < 1e-6f ? Vector3.up : normal.normalized;
        }

        private static Vector3 Spread(double xx, double xy, double xz, double yy, double yz, double zz, Vector3 start, Vector3 away)
        {
            Vector3 v = start.normalized;
            // Power iteration: repeated multiplication by the covariance matrix turns v toward the
            // direction of greatest spread. When away is given, its component is removed each
            // step, which gives the next direction instead.
            for (int i = 0; i < 30; i++)
            {
                if (away != Vector3.zero)
                    v -= Vector3.Dot(v, away) * away;
                var next = new Vector3(
                    (float)(xx * v.x + xy * v.y + xz * v.z),
                    (float)(xy * v.x + yy * v.y + yz * v.z),
                    (float)(xz * v.x + yz * v.y + zz * v.z));
                // If the matrix sends v to nearly zero, the loop stops and v keeps its last
                // direction.
                if (next.sqrMagnitude < 1e-12f)
                    break;
                v = next.normalized;
            }
            if (away != Vector3.zero)
            {
                v -= Vector3.Dot(v, away) * away;
                v.Normalize();
            }
            return v;
        }

        private static void Release(Layer layer)
        {
            if (layer.CutKey != null && Cuts.TryGetValue(layer.CutKey, out SharedCut shared))
            {
                // The shared mesh is destroyed only when its last user lets go. The filter's mesh
                // is not changed here; UseOriginal and Apply handle that.
                if (--shared.Users <= 0)
                {
                    if (shared.Mesh != null)
                        Destroy(shared.Mesh);
                    Cuts.Remove(layer.CutKey);
                }
            }
            layer.Cut = null;
            layer.CutKey = null;
        }

        private static void UseOriginal(Layer layer)
        {
            // A layer that was never cut already shows its original mesh.
            if (layer.Cut == null)
                return;
            if (layer.Filter != null)
                layer.Filter.sharedMesh = layer.Original;
            // Bounds was saved before the first cut, so this puts the renderer's bounds back to
            // that value.
            if (layer.Renderer != null)
                layer.Renderer.bounds = layer.Bounds;
            Release(layer);
        }

        private static void Show(Layer layer)
        {
            UseOriginal(layer);
            if (layer.Renderer != null)
                layer.Renderer.enabled = true;
        }

        private static void Hide(Layer layer)
        {
            UseOriginal(layer);
            if (layer.Renderer != null)
                layer.Renderer.enabled = false;
        }

        private static float Apply(WearNTear wear, Layer layer)
        {
            Transform own = wear.transform;
            // The cover cache holds only this layer's results, so nothing carries over from
            // another piece.
            Seen.Clear();

            if (!layer.Original.isReadable)
            {
                Points.Clear();
                GridOver(layer.Renderer.bounds);
                int covered = 0;
                foreach (Vector3 p in Points)
                    if (AboveNear(own, p))
                        covered++;
                // Points always holds the 9 grid points here. Example: 5 of 9 covered gives 0.56,
                // so the whole layer is hidden.
                float part = (float)covered / Points.Count;
                if (part >= 0.5f)
                    Hide(layer);
                else
                    Show(layer);
                return part;
            }

            MeshData data = DataOf(layer.Original);
            Matrix4x4 toWorld = layer.Renderer.transform.localToWorldMatrix;
            var keep = new List<int>[data.Triangles.Length];
            // The key is the original mesh ID followed by hex words of kept-triangle bits, 64
            // triangles per word, so the same mesh with the same kept set gives the same key.
            var key = new StringBuilder(layer.Original.GetInstanceID().ToString()).Append(':');
            int kept = 0;
            int total = 0;
            ulong bits = 0ul;
            int bit = 0;
            for (int s = 0; s < data.Triangles.Length; s++)
            {
                keep[s] = new List<int>();
                int[] tris = data.Triangles[s];
                Vector3[] centers = data.Centers[s];
                for (int i = 0; i < centers.Length; i++)
                {
                    total++;
                    // A triangle is kept when the cast above its world-space centroid finds no
                    // cover.
                    if (!AboveNear(own, toWorld.MultiplyPoint3x4(centers[i])))
                    {
                        keep[s].Add(tris[i * 3]);
                        keep[s].Add(tris[i * 3 + 1]);
                        keep[s].Add(tris[i * 3 + 2]);
                        kept++;
                        bits |= 1ul << bit;
                    }
                    if (++bit == 64)
                    {
                        key.Append(bits.ToString("x")).Append(',');
                        bits = 0ul;
                        bit = 0;
                    }
                }
            }
            key.Append(bits.ToString("x"));

            // Cover is the share of triangles removed. Example: 3 of 10 covered keeps 7, so cover
            // is 0.3 and, with cutting on, a 7-triangle mesh is used.
            float cover = total > 0 ? 1f - (float)kept / total : 0f;
            if (kept == total)
                Show(layer);
            else if (kept == 0)
                Hide(layer);
            else if (!_cut.Value)
            {
                if (cover >= 0.5f)
                    Hide(layer);
                else
                    Show(layer);
            }
            else
            {
                string cutKey = key.ToString();
                // Nothing is rebuilt when the same set is already in place.
                if (layer.CutKey != cutKey)
                {
                    if (layer.Cut == null)
                        layer.Bounds = layer.Renderer.bounds;
                    else
                        Release(layer);

                    if (!Cuts.TryGetValue(cutKey, out SharedCut shared))
                    {
                        Mesh mesh = Instantiate(layer.Original);
                        mesh.name = layer.Original.name + " (no roof snow)";
                        for (int s = 0; s < keep.Length; s++)
                            mesh.SetTriangles(keep[s], s, true);
                        shared = new SharedCut { Mesh = mesh };
                        Cuts[cutKey] = shared;
                    }
                    shared.Users++;
                    layer.Cut = shared.Mesh;
                    layer.CutKey = cutKey;
                    layer.Filter.sharedMesh = layer.Cut;
                    // The cut mesh gets the bounds the original mesh had.
                    layer.Renderer.bounds = layer.Bounds;
                }
                // Cutting can follow a hidden state, so the renderer is switched back on.
                layer.Renderer.enabled = true;
            }
            return cover;
        }

        private static Material NoSnowCopy(Material m)
        {
            // A copy that was destroyed is made again.
            if (NoSnow.TryGetValue(m, out Material copy) && copy != null)
                return copy;
            copy = new Material(m) { name = m.name + " (no snow)" };
            copy.shaderKeywords = Array.FindAll(copy.shaderKeywords, k => k != Keyword);
            if (copy.HasProperty(AddSnow))
                copy.SetFloat(AddSnow, 0f);
            NoSnow[m] = copy;
            // The copy is marked as not painting, so it is never copied or toggled again.
            Paints[copy] = false;
            return copy;
        }

        private static void Toggle(Material m, bool snow)
        {
            // The keyword is removed first and added back when needed, so it never appears twice.
            var keywords = new List<string>(m.shaderKeywords);
            keywords.Remove(Keyword);
            if (snow)
                keywords.Add(Keyword);
            m.shaderKeywords = keywords.ToArray();
            if (m.HasProperty(AddSnow))
                m.SetFloat(AddSnow, snow ? 1f : 0f);
        }

        private static bool SetPaint(Paint paint, bool off)
        {
            Renderer r = paint.Renderer;
            // Nothing changes when the paint is already in the wanted state; the false return
            // keeps Remerge from running.
            if (r == null || paint.Off == off)
                return false;

            if (off)
            {
                // The material array is saved so turning snow back on can put back exactly these
                // materials.
                paint.Before = r.sharedMaterials;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!PaintsSnow(mats[i])) continue;
                    // Materials named "(Instance)" are changed in place and remembered. Other
                    // materials are replaced by snow-free copies, so other renderers sharing them
                    // keep their snow.
                    if (mats[i].name.EndsWith("(Instance)"))
                    {
                        Toggle(mats[i], false);
                        paint.Toggled.Add(mats[i]);
                    }
                    else
                        mats[i] = NoSnowCopy(mats[i]);
                }
                r.sharedMaterials = mats;
            }
            else
            {
                foreach (Material m in paint.Toggled)
                    if (m != null)
                        Toggle(m, true);
                paint.Toggled.Clear();
                // Reassigning the saved array brings back the shared materials that were swapped
                // for copies.
                if (paint.Before != null)
                    r.sharedMaterials = paint.Before;
                paint.Before = null;
            }
            paint.Off = off;
            return true;
        }

        private static void Restore(Tracked t)
        {
            // Layers are shown with their original meshes, and paints are turned back on.
            if (t.Layers != null)
                foreach (Layer layer in t.Layers)
                    if (layer.Renderer != null)
                        Show(layer);

            if (t.Paints == null)
                return;
            bool changed = false;
            foreach (Paint paint in t.Paints)
                changed |= SetPaint(paint, false);
            if (changed && t.Wear != null)
                Remerge(t.Wear);
        }

        private sealed class Layer
        {
            /// <summary>
            /// Original is the renderer's mesh at tracking time. Cut and CutKey are set only while
            /// a shared cut mesh is in use.
            /// </summary>
            public MeshRenderer Renderer;
            public MeshFilter Filter;
            public Mesh Original;
            public Mesh Cut;
            public string CutKey;
            /// <summary>
            /// World bounds of the renderer taken before its first cut; UseOriginal puts them back.
            /// </summary>
            public Bounds Bounds;
        }

        private sealed class SharedCut
        {
            public Mesh Mesh;
            /// <summary>
            /// Number of layers using the mesh. Release destroys it when this reaches zero.
            /// </summary>
            public int Users;
        }

        private sealed class Paint
        {
            public Renderer Renderer;
            /// <summary>
            /// Before holds the material array from before the snow was removed, and Toggled holds
            /// the per-renderer instances changed in place.
            /// </summary>
            public Material[] Before;
            public bool Off;
            public readonly List<Material> Toggled = new List<Material>();
        }

        private sealed class Tracked
        {
            public WearNTear Wear;
            public Layer[] Layers;
            public Paint[] Paints;
            /// <summary>
            /// Queued is true while the piece is in Work. Force makes the next Check re-apply even
            /// when the mask is unchanged.
            /// </summary>
            public bool Queued;
            /// <summary>
            /// Whether snow was shown (buildup over 0.25) at the last check or snow change.
            /// </summary>
            public bool Shown;
            public bool Force;
            public bool Steep;
            public float LayerCover;
            public float PaintCover;
            /// <summary>
            /// -1 means not yet measured, so the next Check always re-applies.
            /// </summary>
            public int LayerMask = -1;
            public int PaintMask = -1;
        }

        private sealed class MeshData
        {
            public int[][] Triangles;
            public Vector3[][] Centers;
        }
    }
}

/*
 * Adjusts and extends the rugs of the Nordic Rugs mod. A postfix on Piece.Awake sets each rug mesh
 * to the configured lift, and changing that setting reapplies it to every loaded piece. When wall
 * or large rugs are enabled, AddWallRugs reads the rug catalog by reflection once vanilla prefabs
 * are available, records each rug's display name in RugNames and registers cloned wall, sideways
 * and 2x/3x pieces; SortRugs then uses RugNames to group every version of a rug in the hammer
 * table. During placement, AlignToWall hangs wall rug ghosts against the wall being aimed at.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using SolveRa;

namespace RugLift
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(NordicRugsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.ruglift";
        public const string Name = "Fentetor's Rug Lift";
        public const string Version = "1.4.1";

        private const string NordicRugsGuid = "sosal.nordicrugs";
        private const string MeshName = "NordicRugMesh";
        private const string WallSuffix = "_wall";
        private const string SidewaysSuffix = "_wall_side";

        // Rugs scaled up flat: every material, every size, for 4x and 9x the materials.
        private static readonly int[] LargeScales = { 2, 3 };

        private static ConfigEntry<float> _lift;
        private static ConfigEntry<bool> _wallRugs;
        private static ConfigEntry<bool> _sidewaysRugs;
        private static ConfigEntry<bool> _largeRugs;
        private static ConfigEntry<float> _wallGap;
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        /// <summary>
        /// Maps each catalog rug's prefab name to its English name; filled by AddWallRugs and read
        /// by SortRugs and IsRug.
        /// </summary>
        private static readonly Dictionary<string, string> RugNames = new Dictionary<string, string>();
        /// <summary>
        /// Invoked by reflection in AlignToWall to get the point and normal the player aims at.
        /// </summary>
        private static readonly MethodInfo PieceRayTest =
            AccessTools.Method(typeof(Player), "PieceRayTest");

        // Renamed from "Welravan's ..." (the old file is copied over first).
        private void MigrateConfig()
        {
            // The old file sits beside the new one under the other prefix, e.g.
            // "welravan.valheim.ruglift.cfg".
            string old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // The new file wins: the old one is copied only when none exists yet, and the reload
            // lets the Bind calls below see its values.
            if (!File.Exists(Config.ConfigFilePath) && File.Exists(old))
            {
                File.Copy(old, Config.ConfigFilePath);
                Config.Reload();
            }
        }

        private void Awake()
        {
            MigrateConfig();

            _lift = Config.Bind("General", "Lift (m)", 0.03f,
                new ConfigDescription("How far Nordic Rugs float above the floor so stone floors do not poke " +
                    "through, in meters (0.03 = 3 cm, like normal rugs). 0 = off.", new AcceptableValueRange<float>(0f, 0.1f)));
            _wallRugs = Config.Bind("Wall rugs", "Add wall versions", true,
                "Add a \"(wall)\" version of every Nordic rug to the hammer's Furniture tab, to hang on walls. Needs a restart.");
            _sidewaysRugs = Config.Bind("Wall rugs", "Add sideways wall versions", true,
                "Also add a \"(wall, sideways)\" version: the wall rug turned 90 degrees. Needs a restart.");
            _largeRugs = Config.Bind("Large rugs", "Add large versions", true,
                "Add a \"(2x)\" and a \"(3x)\" version of every Nordic rug: the same rug scaled up flat (a 2 x 3 m rug becomes 4 x 6 m and 6 x 9 m), for 4x and 9x its materials. Needs a restart.");
            _wallGap = Config.Bind("Wall rugs", "Gap from wall (m)", 0.03f,
                new ConfigDescription("How far wall rugs hang from the wall, in meters, so bumpy log walls do not poke through.", new AcceptableValueRange<float>(0f, 0.2f)));

            // Rugs already placed follow the setting right away.
            _lift.SettingChanged += (_, __) =>
            {
                // Apply leaves pieces without the rug mesh untouched, so every piece can be passed
                // in.
                foreach (Piece piece in UnityEngine.Object.FindObjectsOfType<Piece>()) Apply(piece);
            };

            PatchModule(typeof(Plugin));

            // With neither option on, no pieces are cloned and there is nothing to sort.
            if (_wallRugs.Value || _largeRugs.Value)
            {
                PrefabManager.OnVanillaPrefabsAvailable += AddWallRugs;
                PieceManager.OnPiecesRegistered += SortRugs;            // after every mod's pieces, ours included
            }
        }

        // Runs for every piece, placed or loaded; only Nordic rugs have the mesh.
        [HarmonyPatch(typeof(Piece), "Awake"), HarmonyPostfix]
        private static void PieceAwake(Piece __instance)
        {
            Apply(__instance);
        }

        private static void Apply(Piece piece)
        {
            // Contains also matches the sideways suffix, so both wall versions are skipped.
            if (piece == null || piece.name.Contains(WallSuffix)) return; // wall rugs keep their own placement
            Transform rug = piece.transform.Find(MeshName);
            if (rug == null) return;

            Vector3 pos = rug.localPosition;
            // Only the height changes; the mesh keeps its x and z offset, and a lift of 0 puts it
            // at the piece's own height.
            rug.localPosition = new Vector3(pos.x, _lift.Value, pos.z);
        }

        // ---------------------------------------------------------------- Wall rugs

        // Adds a "(wall)" version of every Nordic rug in the Furniture tab: the same prefab, stood up on the wall.
        private void AddWallRugs()
        {
            // Unsubscribes at once so the pieces are added only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddWallRugs;

            // The catalog type is looked up by name, so this finds it only while Nordic Rugs is
            // loaded; its static All field is read as a plain enumerable.
            var catalog = AccessTools.Field(AccessTools.TypeByName("NordicRugs.RugCatalog"), "All")?.GetValue(null) as IEnumerable;
            if (catalog == null) { Logger.LogError("Wall rugs disabled, the Nordic Rugs catalog was not found."); return; }

            int added = 0;
            foreach (object rug in catalog)
            {
                // Each rug is handled in its own try, so a failure while reading or cloning one
                // rug is logged and the loop moves on to the next.
                try
                {
                    var t = Traverse.Create(rug);
                    string prefab = t.Property("PrefabName").GetValue<string>();
                    string name = t.Property("NameEn").GetValue<string>();
                    bool fur = t.Property("Fur").GetValue<bool>();
                    var recipe = t.Property("Recipe").GetValue<IReadOnlyDictionary<string, int>>();

                    CustomPiece source = PieceManager.Instance.GetPiece(prefab);
                    // Rugs with no registered piece are skipped and get no entry in RugNames.
                    if (source?.PiecePrefab == null) continue;
                    // Recorded before any clone is added, so sorting finds this rug even if every
                    // version fails.
                    RugNames[prefab] = name;
                    // Each successful AddPiece counts toward the logged total; with every option
                    // on, one rug adds four pieces.
                    if (_wallRugs.Value && AddWall(source.PiecePrefab, prefab + WallSuffix, name + " (wall)", fur, recipe, false)) added++;
                    if (_wallRugs.Value && _sidewaysRugs.Value &&
                        AddWall(source.PiecePrefab, prefab + SidewaysSuffix, name + " (wall, sideways)", fur, recipe, true)) added++;
                    if (_largeRugs.Value)
                        foreach (int scale in LargeScales)
                            if (AddLarge(source.PiecePrefab, prefab + LargeSuffix(scale), $"{name} ({scale}x)", fur, recipe, scale)) added++;
                }
                catch (Exception e) { Logger.LogWarning("Could not add a wall rug: " + e.Message); }
            }
            Logger.LogInfo($"Added {added} wall and large rugs (Furniture).");
        }

        // Re-sorts the tab right after every mod's pieces are registered, with every
        // size of a rug together: normal, 2x, 3x, wall, wall (sideways).
        private static void SortRugs()
        {
            PieceTable table = PieceManager.Instance.GetPieceTable("Hammer");
            if (table == null || RugNames.Count == 0) return;
            List<GameObject> pieces = table.m_pieces;

            // The first rug's position in the table is where the sorted block is put back.
            int index = pieces.FindIndex(IsRug);
            if (index < 0) return;

            List<GameObject> rugs = pieces.Where(IsRug).ToList();
            pieces.RemoveAll(IsRug);
            // Sorted by display name, then by version: normal 0, 2x 1, 3x 2, wall 3, sideways 4.
            rugs = rugs.OrderBy(go => RugNames[BaseName(go.name)], StringComparer.OrdinalIgnoreCase)
                       .ThenBy(go => go.name.EndsWith(LargeSuffix(2)) ? 1 : go.name.EndsWith(LargeSuffix(3)) ? 2
                           : go.name.EndsWith(SidewaysSuffix) ? 4 : go.name.EndsWith(WallSuffix) ? 3 : 0).ToList();
            // Every rug comes after index, so removing them leaves the pieces before it in place
            // and the block lands where the first rug stood.
            pieces.InsertRange(Math.Min(index, pieces.Count), rugs);
        }

        /// <summary>
        /// The RugNames lookup in SortRugs relies on this filter, since only names whose base is a
        /// key pass it.
        /// </summary>
        private static bool IsRug(GameObject go) => go != null && RugNames.ContainsKey(BaseName(go.name));

        private static bool IsWallRug(GameObject go)
        {
            string prefab = Utils.GetPrefabName(go);
            // Wall rugs are recognised by the nr_rug_ prefix plus either wall suffix.
            return prefab.StartsWith("nr_rug_", StringComparison.Ordinal) &&
                   (prefab.EndsWith(WallSuffix) || prefab.EndsWith(SidewaysSuffix));
        }

        private static string LargeSuffix(int scale) => "_x" + scale;

        // "nr_rug_parnu_100" for any of its pieces / versions.
        private static string BaseName(string name)
        {
            // Strips one version suffix: "nr_rug_parnu_100_x3" and "nr_rug_parnu_100_wall_side"
            // both give "nr_rug_parnu_100".
            if (name.EndsWith(SidewaysSuffix)) return name.Substring(0, name.Length - SidewaysSuffix.Length);
            if (name.EndsWith(WallSuffix)) return name.Substring(0, name.Length - WallSuffix.Length);
            foreach (int scale in LargeScales)
                if (name.EndsWith(LargeSuffix(scale))) return name.Substring(0, name.Length - LargeSuffix(scale).Length);
            return name;
        }

        // Larger version of a rug: same flat model scaled x and z (thickness and lift stay), every material multiplied.
        private static bool AddLarge(GameObject source, string prefabName, string name, bool fur, IReadOnlyDictionary<string, int> recipe, int scale)
        {
            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            Vector3 s = copy.transform.localScale;
            // Only the root's x and z are scaled, so a 2 x 3 m rug at scale 3 covers 6 x 9 m.
            copy.transform.localScale = new Vector3(s.x * scale, s.y, s.z * scale);

            var config = new PieceConfig { Name = name, Description = fur ? "$nr_fur_description" : "$nr_description"
                                           , PieceTable = "Hammer", Category = "Furniture", CraftingStation = "piece_workbench" };
            // Each material is multiplied by the area factor: 5 of an item becomes 20 at 2x and 45
            // at 3x.
            foreach (KeyValuePair<string, int> r in recipe) config.AddRequirement(r.Key, r.Value * scale * scale, true);
            return PieceManager.Instance.AddPiece(new CustomPiece(copy, false, config));
        }

        // Hanging out from the wall, following the piece you aim at.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost"), HarmonyPostfix]
        private static void AlignToWall(Player __instance)
        {
            GameObject ghost = Ghost(__instance);
            // Only active wall rug ghosts are moved; every other ghost keeps the game's placement.
            if (ghost == null || !ghost.activeSelf || !IsWallRug(ghost)) return;

            // Argument slots for PieceRayTest; after the call the first holds the hit point and
            // the second the surface normal.
            object[] args = { null, null, null, null, null, false };
            if (!(bool)PieceRayTest.Invoke(__instance, args)) return;

            Vector3 point = (Vector3)args[0];
            Vector3 normal = (Vector3)args[1];
            // A vertical part above 0.5 means a surface tilted more than 30 degrees from upright,
            // such as a floor with normal (0, 1, 0).
            if (Mathf.Abs(normal.y) > 0.5f) return; // floors and roofs: no wall to hang on

            // The normal is flattened so the rug hangs upright even on a leaning surface.
            normal = new Vector3(normal.x, 0f, normal.z).normalized;
            ghost.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up); // rug faces into the room
            // The gap moves the rug off the wall along the normal: 0.03 puts it 3 cm out.
            ghost.transform.position = point + normal * _wallGap.Value;
        }

        private static bool AddWall(GameObject source, string prefabName, string name, bool fur, IReadOnlyDictionary<string, int> recipe, bool sideways)
        {
            GameObject wall = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            MakeUpright(wall, sideways);

            var config = new PieceConfig { Name = name, Description = fur ? "$nr_fur_description" : "$nr_description"
                                           , PieceTable = "Hammer", Category = "Furniture", CraftingStation = "piece_workbench" };
            // Wall versions cost the same materials as the flat rug.
            foreach (KeyValuePair<string, int> r in recipe) config.AddRequirement(r.Key, r.Value, true);
            return PieceManager.Instance.AddPiece(new CustomPiece(wall, false, config));
        }

        // Stand the flat rug up on the wall; AlignToWall turns it to face into the room.
        private static void MakeUpright(GameObject wall, bool sideways)
        {
            Transform rug = wall.transform.Find(MeshName);
            if (rug != null)
            {
                // The -90 degree turn about x stands the lying mesh up; for the sideways version
                // the 90 degree turn about z is applied after it, rolling the upright rug a
                // quarter turn.
                rug.localRotation = (sideways ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity) *
                                    Quaternion.Euler(-90f, 0f, 0f); // lying mesh stands up
                // Moves the mesh 5 mm along -z instead of using the lift height that Apply sets
                // for floor rugs.
                rug.localPosition = new Vector3(0f, 0f, -0.005f);
            }

            BoxCollider col = wall.GetComponent<BoxCollider>();
            if (col != null)
            {
                Vector3 s = col.size;
                // The collider's axes follow the mesh: a 2 x 0.05 x 3 box becomes 2 x 3 x 0.05
                // upright, or 3 x 2 x 0.05 sideways, so its thin side lies against the wall.
                col.size = sideways ? new Vector3(s.z, s.x, s.y) : new Vector3(s.x, s.z, s.y);
                // Centered on x and y and shifted back by half the original thickness, using the
                // size read before the swap.
                col.center = new Vector3(0f, 0f, -s.y / 2f);
            }
        }
    }
}

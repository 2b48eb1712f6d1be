using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RugLift
{
    /// Lifts Nordic Rugs a little off the floor and adds wall versions of them to the hammer.
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.ruglift";
        public const string Name = "Fentetor's Rug Lift";
        public const string Version = "1.3.2";

        private const string NordicRugsGuid = "rugmaker.nordicrugs";
        private const string MeshName = "NordicRugMesh";
        private const string WallSuffix = "_wall";
        private const string SidewaysSuffix = "_wall_side";

        private static ConfigEntry<float> _lift;
        private static ConfigEntry<bool> _wallRugs;
        private static ConfigEntry<bool> _sidewaysRugs;
        private static ConfigEntry<float> _wallGap;
        private static readonly Dictionary<string, string> RugNames = new Dictionary<string, string>();
        /// <summary>
        /// These give access to a private placement ghost field and to PieceRayTest, both on
        /// Player.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly MethodInfo PieceRayTest = AccessTools.Method(typeof(Player), "PieceRayTest");

        private void MigrateConfig()
        {
            string dest = Config.ConfigFilePath;
            // An old config file is copied only when none exists under the new name, so an
            // existing config is never overwritten.
            string legacy = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (File.Exists(dest) || !File.Exists(legacy))
            {
                return;
            }
            File.Copy(legacy, dest);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();

            _lift = Config.Bind("General", "Lift (m)", 0.03f, new ConfigDescription("How far Nordic Rugs float above the floor so stone floors do not poke through, in meters (0.03 = 3 cm, like normal rugs). 0 = off.", new AcceptableValueRange<float>(0f, 0.1f)));
            _wallRugs = Config.Bind("Wall rugs", "Add wall versions", true, "Add a \"(wall)\" version of every Nordic rug to the hammer's Furniture tab, to hang on walls. Needs a restart.");
            _sidewaysRugs = Config.Bind("Wall rugs", "Add sideways wall versions", true, "Also add a \"(wall, sideways)\" version: the wall rug turned 90 degrees. Needs a restart.");
            _wallGap = Config.Bind("Wall rugs", "Gap from wall (m)", 0.03f, new ConfigDescription("How far wall rugs hang from the wall, in meters, so bumpy log walls do not poke through.", new AcceptableValueRange<float>(0f, 0.2f)));

            // Changing the lift re-applies it to every loaded Piece. Only pieces with a child
            // named NordicRugMesh change.
            _lift.SettingChanged += delegate
            {
                foreach (Piece piece in UnityEngine.Object.FindObjectsOfType<Piece>())
                {
                    Apply(piece);
                }
            };

            PatchModule(typeof(Plugin));
            // Wall rugs are added and sorted only when the option is on at startup, hence the
            // restart note.
            if (_wallRugs.Value)
            {
                PrefabManager.OnVanillaPrefabsAvailable += AddWallRugs;
                PieceManager.OnPiecesRegistered += SortRugs;
            }
        }

        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        private static void PieceAwake(Piece __instance)
        {
            Apply(__instance);
        }

        private static void Apply(Piece piece)
        {
            // Wall versions are skipped so that the floor lift does not move their upright mesh.
            if (piece == null || piece.name.Contains(WallSuffix))
            {
                return;
            }
            Transform mesh = piece.transform.Find(MeshName);
            if (mesh == null)
            {
                return;
            }
            Vector3 local = mesh.localPosition;
            // The lift is an absolute local height, not an offset, so applying it again gives the
            // same result.
            mesh.localPosition = new Vector3(local.x, _lift.Value, local.z);
        }

        /// Adds a wall version, and optionally a sideways one, of every rug in the Nordic Rugs catalog.
        private void AddWallRugs()
        {
            // Unsubscribes so the wall rugs are created only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddWallRugs;

            Type catalog = AccessTools.TypeByName("NordicRugs.RugCatalog");
            // The catalog is read by reflection. If the type or field is absent, no wall rugs are
            // added.
            IEnumerable all = AccessTools.Field(catalog, "All")?.GetValue(null) as IEnumerable;
            if (all == null)
            {
                Logger.LogError("Wall rugs disabled, the Nordic Rugs catalog was not found.");
                return;
            }

            int added = 0;
            foreach (object entry in all)
            {
                // Each entry has its own try, so one bad entry is logged and the rest are still
                // added.
                try
                {
                    Traverse e = Traverse.Create(entry);
                    string prefabName = e.Property("PrefabName").GetValue<string>();
                    string nameEn = e.Property("NameEn").GetValue<string>();
                    bool fur = e.Property("Fur").GetValue<bool>();
                    IReadOnlyDictionary<string, int> recipe = e.Property("Recipe").GetValue<IReadOnlyDictionary<string, int>>();

                    CustomPiece floor = PieceManager.Instance.GetPiece(prefabName);
                    if (floor?.PiecePrefab == null)
                    {
                        continue;
                    }
                    // Only floor rugs found among the registered pieces enter RugNames. This map
                    // drives IsRug and the sort.
                    RugNames[prefabName] = nameEn;
                    if (AddWall(floor.PiecePrefab, prefabName + WallSuffix, nameEn + " (wall)", fur, recipe, false))
                    {
                        added++;
                    }
                    if (_sidewaysRugs.Value && AddWall(floor.PiecePrefab, prefabName + SidewaysSuffix, nameEn + " (wall, sideways)", fur, recipe, true))
                    {
                        added++;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Could not add a wall rug: " + ex.Message);
                }
            }
            Logger.LogInfo(string.Format("Added {0} wall rugs (Furniture).", added));
        }

        /// Gathers the rugs and their wall versions in the hammer's list at the place of the first rug, sorted by name, each floor rug before its wall versions.
        private static void SortRugs()
        {
            PieceTable table = PieceManager.Instance.GetPieceTable("Hammer");
            if (table == null || RugNames.Count == 0)
            {
                return;
            }

            List<GameObject> pieces = table.m_pieces;
            int first = pieces.FindIndex(IsRug);
            if (first < 0)
            {
                return;
            }

            List<GameObject> rugs = pieces.Where(IsRug).ToList();
            pieces.RemoveAll(IsRug);
            rugs = rugs
                .OrderBy(go => RugNames[BaseName(go.name)], StringComparer.OrdinalIgnoreCase)
                .ThenBy(go => go.name.EndsWith(SidewaysSuffix) ? 2 : go.name.EndsWith(WallSuffix) ? 1 : 0)
                .ToList();
            // After removal the list is shorter, so the original index is capped to stay in range.
            pieces.InsertRange(Math.Min(first, pieces.Count), rugs);
        }

        private static bool IsRug(GameObject go)
        {
            return go != null && RugNames.ContainsKey(BaseName(go.name));
        }

        private static string BaseName(string name)
        {
            // The longer suffix is checked first. For example, "rug_wall_side" becomes "rug", not
            // "rug_wall" minus the wrong part.
            return name.EndsWith(SidewaysSuffix) ? name.Substring(0, name.Length - SidewaysSuffix.Length) : name.EndsWith(WallSuffix) ? name.Substring(0, name.Length - WallSuffix.Length) : name;
        }

        /// While a wall rug is the placement ghost, it faces away from the wall it points at, a small gap off the hit point. Floors and ceilings are left alone.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void AlignToWall(Player __instance)
        {
            GameObject ghost = Ghost(__instance);
            // A name containing "_wall" marks a wall rug ghost, including the sideways ones.
            if (ghost == null || !ghost.activeSelf || !ghost.name.Contains(WallSuffix))
            {
                return;
            }

            // These are the slots for PieceRayTest's out parameters. Slot 0 holds the hit point
            // and slot 1 the normal afterwards.
            object[] args = new object[] { null, null, null, null, null, false };
            if (!(bool)PieceRayTest.Invoke(__instance, args))
            {
                return;
            }

            Vector3 point = (Vector3)args[0];
            Vector3 normal = (Vector3)args[1];
            // A normal steeper than 0.5 in y means a floor or ceiling, and the ghost is left as
            // the game placed it.
            if (Mathf.Abs(normal.y) > 0.5f)
            {
                return;
            }
            // The normal is flattened to horizontal so the rug hangs plumb even on a slanted wall.
            normal = new Vector3(normal.x, 0f, normal.z).normalized;
            ghost.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up);
            // The ghost is moved out along the wall normal by the configured gap.
            ghost.transform.position = point + normal * _wallGap.Value;
        }

        /// Clones a floor rug into an upright wall piece with the same recipe.
        private static bool AddWall(GameObject source, string prefabName, string name, bool fur, IReadOnlyDictionary<string, int> recipe, bool sideways)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            MakeUpright(prefab, sideways);

            PieceConfig cfg = new PieceConfig
            {
                Name = name,
                Description = fur ? "$nr_fur_description" : "$nr_description",
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "piece_workbench"
            };
            foreach (KeyValuePair<string, int> req in recipe)
            {
                // Every requirement is marked recoverable on deconstruction.
                cfg.AddRequirement(req.Key, req.Value, true);
            }
            return PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, cfg));
        }

        /// Stands the rug model up, turned 90 degrees for the sideways version, and turns its collider to match.
        private static void MakeUpright(GameObject wall, bool sideways)
        {
            Transform mesh = wall.transform.Find(MeshName);
            if (mesh != null)
            {
                // The mesh is tipped 90 degrees on x to stand it up. For the sideways version it
                // is also rolled 90 degrees about z, applied after the tip.
                mesh.localRotation = (sideways ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity) * Quaternion.Euler(-90f, 0f, 0f);
                // This slight offset keeps the mesh just in front of the collider face.
                mesh.localPosition = new Vector3(0f, 0f, -0.005f);
            }

            BoxCollider solid = wall.GetComponent<BoxCollider>();
            if (solid != null)
            {
                Vector3 size = solid.size;
                // The flat box is rotated with the mesh: the old height becomes depth. For
                // example, a size of (2, 0.02, 3) becomes (2, 3, 0.02), or (3, 2, 0.02) sideways.
                solid.size = sideways ? new Vector3(size.z, size.x, size.y) : new Vector3(size.x, size.z, size.y);
                // The centre shifts back by half the depth so the collider sits against the wall.
                // This uses the old y size, which is now the depth.
                solid.center = new Vector3(0f, 0f, -size.y / 2f);
            }
        }
    }
}

using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ChestSnapping
{
  public class Plugin : FentetorModule
  {
    public const string Guid = "fentetor.valheim.chestsnapping";
    public const string Name = "Fentetor's Extra Snap Points";
    public const string Version = "1.4.2";

    // What a loose piece is, by its root: its Kind id, and the snap points it is given.
    private const int None = 0, Chest = 1, Rug = 2, Fermenter = 3, Furniture = 4, Hanging = 5, Sconce = 6, Light = 7, Machine = 8, Portal = 9, Stand = 10;
    /// <summary>
    /// Indexed by the kind ids above. Our points' names start with these, which is how Ours tells
    /// them from a piece's own points.
    /// </summary>
    private static readonly string[] Marks = { "", "Chest ", "Rug ", "Fermenter ", "Furniture ", "Hanging ", "Sconce ", "Light ", "Machine ", "Portal ", "Item stand " };
    private static readonly HashSet<string> Lights = new HashSet<string> { "piece_Lavalantern", "piece_brazierfloor01", "piece_brazierfloor02", "fire_pit_iron" };
    // The lava lantern and the standing braziers can also go on top of beams.
    private static readonly HashSet<string> OnBeams = new HashSet<string> { "piece_Lavalantern", "piece_brazierfloor01", "piece_brazierfloor02" };
    private static readonly HashSet<string> BigFloors = new HashSet<string> { "Piece_grausten_floor_4x4", "stone_floor" };
    private static readonly Dictionary<int, int> Kinds = new Dictionary<int, int>();
    private const string FloorMark = "Floor ";
    private const string HotTub = "piece_bathtub", FrostFoundry = "piece_FrostFoundry";

    // Floor tile targets of each floor root, and how low each root reaches.
    private const float MinTile = 1.9f;
    private static readonly Dictionary<int, Vector3[]> Tiles = new Dictionary<int, Vector3[]>();
    private static readonly Dictionary<int, float> Unders = new Dictionary<int, float>();
    private static readonly Dictionary<int, Beam> Beams = new Dictionary<int, Beam>();
    private static readonly Dictionary<int, Wall> Walls = new Dictionary<int, Wall>();
    private static readonly Dictionary<string, StandShape> StandShapes = new Dictionary<string, StandShape>();
    /// <summary>
    /// -1: no ray hit seen yet.
    /// </summary>
    private static int _hitFrame = -1;
    /// <summary>
    /// Shared by BandMiddle and WallBehind; each reads its results before the other runs.
    /// </summary>
    private static readonly Collider[] BandHits = new Collider[64];
    private static int _pieceMask = -1;
    private const float SconceStep = 0.25f;

    private static ConfigEntry<bool> _otherPieces, _floorTiles, _rugs, _fermenters, _seats, _tables, _beds, _hotTub, _machines, _portals, _bigFloors, _hanging, _sconces, _lights, _itemStands, _mapTable, _ballistas;
    private static Piece _hitPiece;
    // One log source for the warnings below, made at the first one.
    private static BepInEx.Logging.ManualLogSource _warnings;
    private static BepInEx.Logging.ManualLogSource Warnings => _warnings ??= BepInEx.Logging.Logger.CreateLogSource(Name);
    private static Vector3 _hitPoint;
    private static Transform _tile;
    // The floor roots whose snap points were near in the last pick.
    private static readonly HashSet<Transform> Roots = new HashSet<Transform>();

    // Bounds measured by hand, for pieces whose colliders or models give a wrong box.
    private static readonly Dictionary<string, Bounds> Measured = new Dictionary<string, Bounds> {
      { "piece_chest_grausten", new Bounds(new Vector3(0f, 0.5855f, 0f), new Vector3(1.696f, 1.171f, 1.182f)) },
      { "piece_chest_warderobe", new Bounds(new Vector3(0.001f, 1.339f, -0.003f), new Vector3(1.676f, 2.678f, 1.106f)) },
      { "piece_Lavalantern", new Bounds(new Vector3(0f, 0.405f, 0f), new Vector3(0.384f, 0.82f, 0.38f)) },
      { "piece_bed02", new Bounds(new Vector3(0f, 0.8655f, 0.114f), new Vector3(2.646f, 1.749f, 3.488f)) },
      { "windmill", new Bounds(new Vector3(0f, 2.5f, 0f), new Vector3(3.7f, 5f, 3.7f)) },
      { "piece_FrostFoundry", new Bounds(new Vector3(0f, 0.425f, 0f), new Vector3(3.5f, 1.35f, 5.5f)) },
      { "piece_bathtub", new Bounds(new Vector3(0f, 1.12f, 0f), new Vector3(3.294f, 2.24f, 3.294f)) }
    };
    private static readonly Dictionary<string, Rect> WovenAreas = new Dictionary<string, Rect>();

    private void Awake()
    {
      _otherPieces = Config.Bind("Snapping", "Snap to other pieces", false, "Chests, rugs, fermenters and furniture also snap to the snap points of walls, beams and other pieces, and those to them. Off: each snaps to its own kind and to floor tiles only, so a chest near a wall stays where you aim.");
      _floorTiles = Config.Bind("Snapping", "Snap to floor tiles", true, "Chests, rugs, fermenters and furniture snap onto floor tiles (and other flat pieces): flush with a tile's edge and centred along it, or right in the middle of the tile, so they do not hang over onto the next tile. The floors themselves snap as before.");
      _rugs = Config.Bind("Snapping", "Rugs", true, "Rugs (the game's and Nordic Rugs', not the wall versions) get snap points too: flush side by side, and onto floor tiles.");
      _fermenters = Config.Bind("Snapping", "Fermenters", true, "Fermenters get snap points too: flush side by side, and onto floor tiles (in the middle of a tile).");
      _seats = Config.Bind("Snapping", "Chairs benches and thrones", true, "Everything you can sit on (stools, chairs, benches, thrones, also other mods' seats; not ships or the hot tub) gets snap points too: flush side by side and against tables, and onto floor tiles.");
      _tables = Config.Bind("Snapping", "Tables", true, "Tables (not crafting tables like the workbench or the cartography table) get snap points too: flush side by side and against chairs and benches, and onto floor tiles.");
      _beds = Config.Bind("Snapping", "Beds", true, "Beds (the simple bed, the dragon bed, the Ashwood bed, also other mods' beds) get snap points too: flush side by side and against other furniture, and onto floor tiles (a bed wider than a tile goes with its middle onto the seam between two floor pieces or onto a tile's middle).");
      _hotTub = Config.Bind("Snapping", "Hot tub", true, "The hot tub snaps onto floor tiles by its middle, at any turn: onto a corner where floors meet, the middle of the seam between two floor pieces, or a tile's middle, by the 3 x 3 zone its middle is over (turned along the floor, its stove then lies on a seam). Its own eight points around its base stay for Q / E.");
      _machines = Config.Bind("Snapping", "Machines", true, "Smelters, the blast furnace, charcoal kilns, the eitr refinery, the windmill, the spinning wheel, the Frost kiln and the Frost Foundry (also other mods' machines that work like a smelter) get snap points too: flush side by side and onto floor tiles by the 3 x 3 zones (one wider than a tile goes with its middle onto the seam between two floor pieces or onto a tile's middle). The oven needs nothing: its own points already fit a floor tile.");
      _portals = Config.Bind("Snapping", "Portals", true, "The wood and stone portals (also other mods' portals) get snap points on their base: flush side by side and onto floor tiles by the 3 x 3 zones. A portal is wider than a floor tile, so across it its middle goes onto the seam between two floor pieces (aim near the seam) or onto a tile's middle; front to back it lies flush with the tile's edge or centred on it.");
      _bigFloors = Config.Bind("Snapping", "4x4 floors as four 2x2 tiles", true, "The 4 x 4 floors (Grausten and stone) get snap points in the middle of each edge and in the middle: other floors, walls and beams snap to them every 2 m, as if they were four 2 x 2 floors, and chests, rugs and furniture see four tiles of 3 x 3 zones on them (6 x 6 in all).");
      _hanging = Config.Bind("Snapping", "Hanging braziers", true, "The hanging brazier (and other pieces that hang from a ceiling) snaps under floor tiles by where you aim: to a corner, the middle of an edge or the dead centre of the tile (on a 4 x 4 floor every metre).");
      _sconces = Config.Bind("Snapping", "Sconces on beams", true, "A sconce aimed at a standing beam, pole or pillar goes flush against the side you aim at, centred on it and facing out from it, its height in 25 cm steps from the beam's foot.");
      _lights = Config.Bind("Snapping", "Lanterns braziers and fire pit", true, "The lava lantern, the standing braziers (also the blue one) and the iron fire pit snap onto floor tiles by the 3 x 3 zones and flush side by side; the lantern and the braziers also onto beams: centred on top of a standing beam or post, or on top of a lying beam (at an end or in the middle, by where you aim).");
      _itemStands = Config.Bind("Snapping", "Item stands", true, "Item stands snap too. The standing one like the lanterns: onto floor tiles by the 3 x 3 zones, flush side by side, and on top of beams. The wall one onto walls by where you aim: into a corner of the wall, flush with an edge and centred along it, or in the middle, facing out (a wall with snap points every 2 m counts as tiles); centred on the dark beams set into a wall (one or several on top of each other) when aimed at or near them; centred on the end of a Grausten arch; onto a standing beam like a sconce.");
      _mapTable = Config.Bind("Snapping", "Cartography table", true, "The cartography table snaps like furniture: flush side by side and against tables and benches, and onto floor tiles.");
      _ballistas = Config.Bind("Snapping", "Ballistas", true, "The ballista snaps like the machines: flush side by side and onto floor tiles by the 3 x 3 zones (it is wider than a tile: across it, its middle goes onto the seam between two floor pieces or onto a tile's middle).");
      if (FirstTime("settings from Chest Snapping")) FromChestSnapping();
      // _otherPieces and _floorTiles are not hooked: they are read at each pick, and no cache
      // depends on them.
      _ballistas.SettingChanged += Changed;
      _itemStands.SettingChanged += Changed;
      _mapTable.SettingChanged += Changed;
      _rugs.SettingChanged += Changed;
      _fermenters.SettingChanged += Changed;
      _seats.SettingChanged += Changed;
      _tables.SettingChanged += Changed;
      _beds.SettingChanged += Changed;
      _hotTub.SettingChanged += Changed;
      _machines.SettingChanged += Changed;
      _portals.SettingChanged += Changed;
      _bigFloors.SettingChanged += Changed;
      _hanging.SettingChanged += Changed;
      _sconces.SettingChanged += Changed;
      _lights.SettingChanged += Changed;
      Seen.Clear();
      PatchModule(typeof(Plugin));
    }

    // Chest Snapping was this mod's earlier name: its settings, still under their old section in
    // the config file, are carried over once.
    private void FromChestSnapping()
    {
      try
      {
        var file = Config.ConfigFilePath;
        if (!System.IO.File.Exists(file)) return;
        bool inSection = false;
        int moved = 0;
        foreach (var raw in System.IO.File.ReadAllLines(file))
        {
          var line = raw.Trim();
          // Any other section header ends the old one.
          if (line.StartsWith("[") && line.EndsWith("]")) inSection = line == "[Chest Snapping - Chest Snapping]" || line == "[Chest Snapping]";
          else
          {
            int eq = line.IndexOf(" = ", StringComparison.Ordinal);
            // A key needs text before " = "; comment lines are skipped.
            if (inSection && !line.StartsWith("#") && eq > 0)
            {
              var name = line.Substring(0, eq).Trim();
              foreach (var entry in Config.Entries)
                if (entry.Section == "Snapping" && entry.Key == name)
                {
                  // The raw text after " = " is handed over as it is; only keys that exist under
                  // "Snapping" now are set.
                  entry.Entry.SetSerializedValue(line.Substring(eq + 3));
                  moved++;
                }
            }
          }
        }
        if (moved > 0) Logger.LogInfo(string.Format("{0} setting(s) of Chest Snapping carried over.", moved));
      }
      catch (Exception e)
      {
        Logger.LogWarning("Chest Snapping's settings not carried over: " + e.Message);
      }
    }
    // A changed setting: forget what was worked out with the old one.
    private static void Changed(object sender, EventArgs e) { Reset(); }

    private void OnDestroy()
    {
      _ballistas.SettingChanged -= Changed;
      _itemStands.SettingChanged -= Changed;
      _mapTable.SettingChanged -= Changed;
      _rugs.SettingChanged -= Changed;
      _fermenters.SettingChanged -= Changed;
      _seats.SettingChanged -= Changed;
      _tables.SettingChanged -= Changed;
      _beds.SettingChanged -= Changed;
      _hotTub.SettingChanged -= Changed;
      _machines.SettingChanged -= Changed;
      _portals.SettingChanged -= Changed;
      _bigFloors.SettingChanged -= Changed;
      _hanging.SettingChanged -= Changed;
      _sconces.SettingChanged -= Changed;
      _lights.SettingChanged -= Changed;
      Reset();
      // The rug catalogue is read again on next use.
      _woven = null;
      if (_tile != null) Destroy(_tile.parent != null ? _tile.parent.gameObject : _tile.gameObject);
      _tile = null;
    }

    private static void Reset()
    {
      // Forget every cache and take our points off the pieces in the world.
      Seen.Clear();
      Kinds.Clear();
      Tiles.Clear();
      Unders.Clear();
      Beams.Clear();
      Walls.Clear();
      StandShapes.Clear();
      _hitPiece = null;
      // s_allPieces is read by reflection; without it only the caches are cleared, and pieces keep
      // our points.
      var all = AllPieces?.GetValue(null) as List<Piece>;
      if (all == null) return;
      foreach (var piece in all)
      {
        if (piece == null) continue;
        for (int i = piece.transform.childCount - 1; i >= 0; i--)
        {
          var child = piece.transform.GetChild(i);
          // Only our points, by name; the piece's own stay.
          if (!child.CompareTag("snappoint") || !Ours(child.name)) continue;
          child.SetParent(null, false); // detach at once: Destroy only takes effect at the end of the frame
          Destroy(child.gameObject);
        }
      }
    }

    private static bool Ours(string name)
    {
      if (name.StartsWith(FloorMark, StringComparison.Ordinal)) return true;
      // Starts at 1: the empty mark at 0 would match every name.
      for (int i = 1; i < Marks.Length; i++)
        if (name.StartsWith(Marks[i], StringComparison.Ordinal)) return true;
      return false;
    }

    private static int KindOf(Transform root)
    {
      if (root == null || root.GetComponent<Piece>() == null) return None;
      // The first match wins: a container is a chest whatever else it holds, and only what nothing
      // above claims is tested as furniture.
      if (root.GetComponent<Container>() != null) return Chest;
      if (_fermenters.Value && root.GetComponentInChildren<Fermenter>() != null) return Fermenter;
      var itemStand = root.GetComponentInChildren<ItemStand>();
      if (_itemStands.Value && itemStand != null && !OwnPoints(root) && !Moves(root))
        return itemStand.m_orientationType != ItemStand.Orientation.Standing ? Stand : Light; // the standing stand shares the lanterns' zones and beams
      if (_mapTable.Value && root.GetComponentInChildren<MapTable>() != null && !OwnPoints(root) && !Moves(root)) return Furniture;
      var name = Utils.GetPrefabName(root.gameObject);
      // A ceiling-only piece counts as hanging whatever its name.
      if (_hanging.Value && (name == "piece_brazierceiling01" || root.GetComponent<Piece>().m_inCeilingOnly) && !OwnPoints(root)) return Hanging;
      if (_sconces.Value && name == "piece_walltorch" && !OwnPoints(root)) return Sconce;
      if (_lights.Value && Lights.Contains(name) && !OwnPoints(root)) return Light;
      // Prefix match ignores case; a name with "_wall" anywhere in it is no rug.
      if (_rugs.Value && (name.StartsWith("rug_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("nr_rug_", StringComparison.OrdinalIgnoreCase))
        && name.IndexOf("_wall", StringComparison.OrdinalIgnoreCase) < 0) return Rug;
      if (_hotTub.Value && name == HotTub) return Furniture;
      // The Frost Foundry counts by name alone; other machines need a Smelter, no points of their
      // own and no motion.
      if (_machines.Value && (name == FrostFoundry || root.GetComponentInChildren<Smelter>() != null && !OwnPoints(root) && !Moves(root))) return Machine;
      if (_portals.Value && root.GetComponentInChildren<TeleportWorld>() != null && !Moves(root)) return Portal;
      if (_ballistas.Value && root.GetComponentInChildren<Turret>() != null && !OwnPoints(root) && !Moves(root)) return Machine;
      return (_seats.Value || _tables.Value || _beds.Value) && IsFurniture(root, name) ? Furniture : None;
    }

    private static bool IsFurniture(Transform root, string name)
    {
      if (Moves(root) || root.GetComponentInChildren<CraftingStation>() != null || root.GetComponentInChildren<StationExtension>() != null || root.GetComponentInChildren<MapTable>() != null || root.GetComponentInChildren<Fireplace>() != null || OwnPoints(root)) return false;
      if (_seats.Value && root.GetComponentInChildren<Chair>() != null) return true;
      if (_beds.Value && root.GetComponentInChildren<Bed>() != null) return true;
      if (!_tables.Value) return false;
      // Any name part, split on '_' and ' ', that starts with "table" counts: "x_table_y" does,
      // "x_bench" does not.
      foreach (var part in name.Split('_', ' '))
        if (part.StartsWith("table", StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    private static float BaseY(Transform root)
    {
      if (root == null) return float.MaxValue;
      // The world height of a chest's bottom centre point, else the root's. MaxValue for no root
      // fails the comparison in ChooseSnap.
      var centre = root.Find(Marks[Chest] + CentreName(Chest));
      return centre != null ? centre.position.y : root.position.y;
    }

    // A moving piece (a ship, a cart) gets no points.
    private static bool Moves(Transform root) { return root.GetComponent<Rigidbody>() != null || root.GetComponentInChildren<Ship>() != null || root.GetComponentInChildren<Vagon>() != null; }

    // A piece with snap points of its own is left alone.
    private static bool OwnPoints(Transform root)
    {
      for (int i = 0; i < root.childCount; i++)
      {
        var child = root.GetChild(i);
        if (child.CompareTag("snappoint") && !Ours(child.name)) return true;
      }
      return false;
    }

    private static int Kind(Transform root)
    {
      if (root == null) return None;
      var id = root.GetInstanceID();
      int kind;
      if (Kinds.TryGetValue(id, out kind)) return kind;
      // The whole cache is dropped at once rather than growing without bound; entries are worked
      // out again on demand.
      if (Kinds.Count > 100000) Kinds.Clear();
      return Kinds[id] = KindOf(root);
    }

    // Each piece is given its points once, the first time its snap points are asked for.
    private static readonly HashSet<int> Seen = new HashSet<int>();
    private static readonly System.Reflection.FieldInfo AllPieces = AccessTools.Field(typeof(Piece), "s_allPieces");
    private static readonly AccessTools.FieldRef<Player, List<Transform>> GhostPoints = AccessTools.FieldRefAccess<Player, List<Transform>>("m_tempSnapPoints1");
    private static readonly AccessTools.FieldRef<Player, List<Transform>> NearPoints = AccessTools.FieldRefAccess<Player, List<Transform>>("m_tempSnapPoints2");
    private static readonly AccessTools.FieldRef<Player, int> ManualPoint = AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");

    [HarmonyPatch(typeof(Piece), nameof(Piece.GetSnapPoints), new Type[] { typeof(List<Transform>) })]
    [HarmonyPrefix]
    private static void BeforeSnapPoints(Piece __instance)
    {
      if (__instance == null) return;
      // Caps the set. Once it is cleared, pieces are handled again, and AddPoints and
      // AddFloorPoints skip those already carrying ours.
      if (Seen.Count > 200000) Seen.Clear();
      // Marked before the checks below, so a prefab, or a piece whose points failed, is not tried
      // again on later calls.
      if (!Seen.Add(__instance.GetInstanceID())) return;
      if (!__instance.gameObject.scene.IsValid()) return; // not in the world: a prefab
      try
      {
        // Big floors are handled before Kind, so they never get the points of a kind.
        if (_bigFloors.Value && BigFloors.Contains(Utils.GetPrefabName(__instance.gameObject)))
        {
          AddFloorPoints(__instance.transform);
          return;
        }
        var kind = Kind(__instance.transform);
        if (kind != None) AddPoints(__instance.transform, kind);
      }
      catch (Exception e)
      {
        Warnings.LogWarning("No snap points for " + __instance.name + ": " + e.Message);
      }
    }

    private static void AddFloorPoints(Transform root)
    {
      // A floor of 4 m or more across gets points in the middle of each edge and in its middle,
      // as if it were four 2 x 2 floors side by side.
      float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue, topY = float.MinValue, bottomY = float.MaxValue;
      for (int i = 0; i < root.childCount; i++)
      {
        var child = root.GetChild(i);
        if (!child.CompareTag("snappoint")) continue;
        if (Ours(child.name)) return; // already done
        var p = child.localPosition;
        minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
        minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
        topY = Mathf.Max(topY, p.y); bottomY = Mathf.Min(bottomY, p.y);
      }
      // 2 x MinTile is 3.8 m: a 4 x 4 floor, its points 4 m apart, passes; a 2 x 2 floor is left
      // alone.
      if (maxX - minX < 2 * MinTile || maxZ - minZ < 2 * MinTile) return; // one tile wide or so: left as it is
      float middleX = (minX + maxX) * 0.5f, middleZ = (minZ + maxZ) * 0.5f;
      // Points at two heights more than 5 cm apart get a set at each, named " (top)" and "
      // (bottom)"; a single height gets no suffix.
      var heights = bottomY < topY - 0.05f ? new float[] { topY, bottomY } : new float[] { topY };
      foreach (var h in heights)
      {
        var suffix = h == topY && bottomY < topY - 0.05f ? " (top)" : h == topY ? "" : " (bottom)";
        // With the middle lines added, TileTargets sees lines at both edges and the middle, such
        // as -2, 0, 2. They are 2 m apart and so kept: four tiles.
        Add(root, FloorMark + "centre" + suffix, new Vector3(middleX, h, middleZ));
        Add(root, FloorMark + "back edge" + suffix, new Vector3(middleX, h, minZ));
        Add(root, FloorMark + "front edge" + suffix, new Vector3(middleX, h, maxZ));
        Add(root, FloorMark + "left edge" + suffix, new Vector3(minX, h, middleZ));
        Add(root, FloorMark + "right edge" + suffix, new Vector3(maxX, h, middleZ));
      }
    }

    private static void AddPoints(Transform root, int kind)
    {
      // The hot tub, the Frost Foundry and the portals keep their own points: they get ours besides.
      var prefab = Utils.GetPrefabName(root.gameObject);
      // keepsOwn: the pieces that keep their own points and get ours besides.
      bool hotTub = kind == Furniture && prefab == HotTub, keepsOwn = hotTub || kind == Machine && prefab == FrostFoundry || kind == Portal;
      for (int i = 0; i < root.childCount; i++)
        if (root.GetChild(i).CompareTag("snappoint"))
        {
          // A piece with snap points of its own gets none of ours, except those in keepsOwn. Any of
          // our points already present means the piece is done, which keeps a pass after Seen is
          // cleared from adding them twice.
          if (!keepsOwn || Ours(root.GetChild(i).name)) return; // its own points, or already done
        }
      Bounds box;
      // Furniture, lights and stands are measured by their model (or their colliders without one), rugs by their cloth, the rest by their colliders.
      if (!(kind == Furniture || kind == Light || kind == Stand ? ModelBox(root, out box) || LocalBox(root, out box) : kind == Rug ? ClothBox(root, out box) : LocalBox(root, out box))) return;
      var min = box.min;
      var max = box.max;
      var centreX = (min.x + max.x) * 0.5f;
      var centreZ = (min.z + max.z) * 0.5f;
      var mark = Marks[kind];
      if (kind == Hanging)
      {
        // A brazier hangs by its top.
        Add(root, mark + ChainTop, new Vector3(centreX, max.y, centreZ));
        return;
      }
      if (kind == Sconce)
      {
        // A sconce goes onto a beam by its back.
        Add(root, mark + BackPlate, new Vector3(min.x, (min.y + max.y) * 0.5f, centreZ));
        return;
      }
      if (kind == Stand)
      {
        // The wall stand hangs by its plaque, across the box's thin side; its front is the side
        // its item hangs on.
        int plaque = box.size.x <= box.size.z ? 0 : 2;
        var attach = root.GetComponentInChildren<ItemStand>()?.m_attachOther;
        // The front is the side of the box centre that the attach point lies on along the plaque
        // axis; with no attach point it is the + side.
        float face = attach == null || root.InverseTransformPoint(attach.position)[plaque] >= box.center[plaque] ? 1f : -1f;
        var front = Vector3.zero;
        front[plaque] = face;
        StandShapes[prefab] = new StandShape { Front = front, Wide = plaque == 0 ? 2 : 0, Box = box };
        var at = box.center;
        // The back plate sits on the face opposite the front.
        at[plaque] -= face * box.extents[plaque];
        Add(root, mark + BackPlate, at);
        return;
      }
      if (hotTub)
      {
        // The hot tub gets a centre under its middle only.
        Add(root, mark + "centre", new Vector3(0, min.y, 0));
        return;
      }
      // A chest has corners on its lid too, so its corners carry " (bottom)" or "
      // (top)"; other kinds have bottom corners only, with no suffix. Edge points never carry one.
      var bottomSuffix = kind == Chest ? " (bottom)" : "";
      // All at the box's bottom, so the piece is placed by its base.
      Add(root, mark + CentreName(kind), new Vector3(centreX, min.y, centreZ));
      Add(root, mark + "back edge", new Vector3(centreX, min.y, min.z));
      Add(root, mark + "front edge", new Vector3(centreX, min.y, max.z));
      Add(root, mark + "left edge", new Vector3(min.x, min.y, centreZ));
      Add(root, mark + "right edge", new Vector3(max.x, min.y, centreZ));
      if (kind == Chest) Add(root, mark + "centre (top)", new Vector3(centreX, max.y, centreZ)); // a chest can go between two floor tiles and snap on its lid
      for (int top = 0; top < (kind == Chest ? 2 : 1); top++)
      {
        var topY = top == 0 ? min.y : max.y;
        for (int dz = 0; dz < 2; dz++)
          for (int dx = 0; dx < 2; dx++)
            Add(root, mark + (dz == 0 ? "front" : "back") + " " + (dx == 0 ? "left" : "right") + " corner" + (kind != Chest ? "" : topY == min.y ? bottomSuffix : " (top)"), new Vector3(dx == 0 ? min.x : max.x, topY, dz == 0 ? max.z : min.z));
      }
    }

    private static string CentreName(int kind) { return kind == Chest ? "centre (bottom)" : "centre"; }

    private static void Add(Transform root, string name, Vector3 local)
    {
      var go = new GameObject(name) { tag = "snappoint" };
      go.SetActive(false);
      go.transform.SetParent(root, false);
      go.transform.localPosition = local;
    }

    // Nordic Rugs' sizes by prefab name, when that mod is present.
    private static Dictionary<string, Vector2> _woven;

    private const string ChainTop = "chain top", BackPlate = "back plate";

    // Local bounds from every enabled, solid collider of the piece.
    private static bool LocalBox(Transform root, out Bounds box)
    {
      string key = Utils.GetPrefabName(root.gameObject);
      // A measured box is returned before any collider is read.
      if (Measured.TryGetValue(key, out box)) return true;
      box = new Bounds();
      bool any = false;
      var corners = new Vector3[8];
      foreach (var collider in root.GetComponentsInChildren<Collider>(false))
      {
        if (collider.isTrigger || !collider.enabled) continue;
        Vector3 centre, size;
        if (collider is BoxCollider b) { centre = b.center; size = b.size; }
        else if (collider is MeshCollider m && m.sharedMesh != null) { centre = m.sharedMesh.bounds.center; size = m.sharedMesh.bounds.size; }
        else if (collider is CapsuleCollider c) { centre = c.center; size = new Vector3(c.radius * 2, c.radius * 2, c.radius * 2); size[c.direction] = Mathf.Max(c.height, c.radius * 2); }
        else if (collider is SphereCollider s) { centre = s.center; size = Vector3.one * s.radius * 2; }
        else continue;
        int n = 0;
        for (int x = -1; x <= 1; x += 2)
          for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
              corners[n++] = centre + Vector3.Scale(size * 0.5f, new Vector3(x, y, z));
        foreach (var corner in corners)
        {
          // Each corner of the collider's own box goes through the collider's transform into root
          // space, so a turned or scaled child collider counts by its true reach. The result is
          // square to the root's axes.
          var local = root.InverseTransformPoint(collider.transform.TransformPoint(corner));
          if (!any) { box = new Bounds(local, Vector3.zero); any = true; }
          else box.Encapsulate(local);
        }
      }
      // A box under 5 cm in x or z counts as none, and the piece gets no points.
      return any && box.size.x > 0.05f && box.size.z > 0.05f;
    }

    // The piece's own model: the bounds of its enabled meshes, those of the first LOD only.
    private static bool ModelBox(Transform root, out Bounds box)
    {
      if (Measured.TryGetValue(Utils.GetPrefabName(root.gameObject), out box)) return true;
      // The renderers of the LODs past the first are left out.
      box = new Bounds();
      bool any = false;
      var laterLods = new HashSet<Renderer>();
      foreach (var group in root.GetComponentsInChildren<LODGroup>(false))
      {
        var lods = group.GetLODs();
        // Renderers of LOD 1 and up are collected to be skipped; LOD 0's are kept.
        for (int i = 1; i < lods.Length; i++) foreach (var renderer in lods[i].renderers) if (renderer != null) laterLods.Add(renderer);
      }
      foreach (var filter in root.GetComponentsInChildren<MeshFilter>(false))
      {
        var mesh = filter.sharedMesh;
        var renderer = filter.GetComponent<MeshRenderer>();
        // Meshes without an enabled MeshRenderer are skipped.
        if (mesh == null || renderer == null || !renderer.enabled || laterLods.Contains(renderer)) continue;
        var bounds = mesh.bounds;
        for (int x = -1; x <= 1; x += 2)
          for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
            {
              var local = root.InverseTransformPoint(filter.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z))));
              if (!any) { box = new Bounds(local, Vector3.zero); any = true; }
              else box.Encapsulate(local);
            }
      }
      return any && box.size.x > 0.05f && box.size.z > 0.05f;
    }

    private static bool WovenSize(string prefab, out Vector2 size)
    {
      if (_woven == null)
      {
        // Set before reading, so a failed or absent catalogue is not read again until OnDestroy
        // sets it back to null. A name listed twice keeps its last size.
        _woven = new Dictionary<string, Vector2>();
        try
        {
          var type = AccessTools.TypeByName("NordicRugs.RugCatalog");
          var all = type != null ? AccessTools.Field(type, "All")?.GetValue(null) as System.Collections.IEnumerable : null;
          if (all != null)
            foreach (var rug in all)
            {
              var tr = Traverse.Create(rug);
              _woven[tr.Property("PrefabName").GetValue<string>()] = new Vector2(tr.Property("Width").GetValue<float>(), tr.Property("Length").GetValue<float>());
            }
        }
        catch (Exception e) { Warnings.LogWarning("Nordic Rugs sizes not read: " + e.Message); }
      }
      return _woven.TryGetValue(BaseRug(prefab), out size);
    }
    private static string BaseRug(string prefab)
    {
      // A name ending in _x and a number: the base rug is the name before it.
      int i = prefab.LastIndexOf("_x", StringComparison.Ordinal);
      // "a_x12" gives "a"; "a_xl" stays as it is, since "l" is no number; an "_x" at the very
      // start is not cut.
      return i > 0 && int.TryParse(prefab.Substring(i + 2), out _) ? prefab.Substring(0, i) : prefab;
    }

    // The woven part of a Nordic Rugs texture: the columns and rows that are at least 80 % opaque.
    private static Rect WovenArea(string id)
    {
      if (WovenAreas.TryGetValue(id, out var area)) return area;
      area = new Rect(0, 0, 1, 1);
      Texture2D map = null;
      try
      {
        var catalog = AccessTools.TypeByName("NordicRugs.RugCatalog");
        using (var stream = catalog?.Assembly.GetManifestResourceStream("NordicRugs.Textures." + id + ".png"))
        {
          if (stream != null)
          {
            var bytes = new byte[stream.Length];
            int total = 0;
            // Reads until full, since a stream may return fewer bytes than asked.
            while (total < bytes.Length)
            {
              int n = stream.Read(bytes, total, bytes.Length - total);
              if (n <= 0) break;
              total += n;
            }
            map = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (DrabeDex.IconSheet.LoadPng(map, bytes))
            {
              int w = map.width, h = map.height;
              var px = map.GetPixels32();
              var columns = new int[w];
              var rows = new int[h];
              // GetPixels32 runs row by row from the bottom, so low is the bottom row, as the
              // Rect's y expects.
              for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                  if (px[y * w + x].a > 127) { columns[x]++; rows[y]++; }
              // Each side is trimmed inward while its column or row is under 80 % opaque. In a 100
              // pixel wide texture whose columns 10 to 89 pass, the area runs from 0.1 to 0.9
              // across.
              int left = 0; while (left < w - 1 && columns[left] < 0.8f * h) left++;
              int right = w - 1; while (right > left && columns[right] < 0.8f * h) right--;
              int low = 0; while (low < h - 1 && rows[low] < 0.8f * w) low++;
              int high = h - 1; while (high > low && rows[high] < 0.8f * w) high--;
              // right + 1 and high + 1 take in the last kept column and row; with fewer than two
              // of either left, the whole texture stays.
              if (right > left && high > low) area = Rect.MinMaxRect((float)left / w, (float)low / h, (float)(right + 1) / w, (float)(high + 1) / h);
            }
          }
        }
      }
      catch (Exception e) { Warnings.LogWarning("Woven area of " + id + " not read: " + e.Message); }
      finally { if (map != null) Destroy(map); }
      // The fallback is cached too, so a texture that is not found is looked for only once.
      WovenAreas[id] = area;
      return area;
    }
    private static bool ClothBox(Transform root, out Bounds box)
    {
      var prefab = Utils.GetPrefabName(root.gameObject);
      if (WovenSize(prefab, out var size))
      {
        // The catalogue's size, cut to the woven part of the rug's texture.
        var area = WovenArea(BaseRug(prefab).Substring("nr_rug_".Length));
        // The area is in texture fractions. For a 2 m wide rug whose woven part runs from 0.1 to
        // 0.7, the box is 1.2 m wide, its centre 0.2 m off the root towards low x.
        box = new Bounds(new Vector3((area.center.x - 0.5f) * size.x, 0, (area.center.y - 0.5f) * size.y), new Vector3(area.width * size.x, 0, area.height * size.y));
        // Zero height: all the rug's points lie at the root's height.
        return box.size.x > 0.05f && box.size.z > 0.05f;
      }
      box = new Bounds();
      bool any = false;
      foreach (var filter in root.GetComponentsInChildren<MeshFilter>(false))
      {
        var mesh = filter.sharedMesh;
        if (mesh == null || filter.name.IndexOf("LOD", StringComparison.OrdinalIgnoreCase) >= 0) continue; // LOD meshes left out
        var renderer = filter.GetComponent<Renderer>();
        if (renderer == null || !renderer.enabled) continue;
        var bounds = mesh.bounds;
        for (int x = -1; x <= 1; x += 2)
          for (int z = -1; z <= 1; z += 2)
          {
            var local = root.InverseTransformPoint(filter.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, 0, z))));
            local.y = 0; // the cloth's height above the ground counts for nothing
            if (!any) { box = new Bounds(local, Vector3.zero); any = true; }
            else box.Encapsulate(local);
          }
      }
      // No mesh: the colliders' box instead.
      if (!any) return LocalBox(root, out box);
      return box.size.x > 0.05f && box.size.z > 0.05f;
    }

    // After the game's own pick: our pieces snap to their own kind, to floor tiles, beams and walls.
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    [HarmonyPostfix]
    private static void ChooseSnap(Player __instance, Transform ghost, float maxSnapDistance, ref Transform a, ref Transform b, ref bool __result)
    {
      if (ghost == null) return;
      var kind = Kind(ghost);
      if (kind == None)
      {
        // Any other piece that snapped to one of our points: pick again among the other pieces'
        // points only.
        if (!__result || _otherPieces.Value || b == null || Kind(b.parent) == None) return;
        Pick(__instance, maxSnapDistance, None, ref a, ref b, ref __result);
        return;
      }
      // Beams come before any floor pick, and only with no snap point chosen by hand. Of the
      // lights, only the lantern, the standing braziers and the standing item stand go on beams.
      if (kind == Light && ManualPoint(__instance) < 0 && (OnBeams.Contains(Utils.GetPrefabName(ghost.gameObject)) || ghost.GetComponentInChildren<ItemStand>() != null)
        && OnTop(ghost, GhostPoints(__instance), out var beamFrom, out var beamTop))
      {
        // Aimed at a beam: on top of it.
        Target(beamTop);
        a = beamFrom;
        b = _tile;
        __result = true;
        return;
      }
      if (kind == Sconce || kind == Stand)
      {
        // Onto the side of a standing beam, by where on it is aimed. A wall stand also onto the
        // end of a Grausten arch or onto a wall.
        if (kind == Stand && (OnArchEnd(ghost, GhostPoints(__instance), out var mount, out var mountAt)
          || OnWall(ghost, GhostPoints(__instance), out mount, out mountAt))
          || OnBeam(ghost, GhostPoints(__instance), kind, out mount, out mountAt))
        {
          Target(mountAt);
          a = mount;
          b = _tile;
          __result = true;
        }
        else if (!_otherPieces.Value) { a = null; b = null; __result = false; } // nothing to mount it on
        return;
      }
      // With other pieces on and floor tiles off, the game's own choice stands.
      if (_otherPieces.Value && !_floorTiles.Value) return;
      Pick(__instance, maxSnapDistance, kind, ref a, ref b, ref __result);
      // A name ending "(top)" is a chest's lid point. The test asks whether the other chest's base
      // lies more than 10 cm under the floor tile's top here.
      if (__result && kind == Chest && a != null && b != null && b.name.EndsWith("(top)", StringComparison.Ordinal) && _floorTiles.Value
        && ManualPoint(__instance) < 0 && Zone(ghost, GhostPoints(__instance), kind, out _, out var top) && BaseY(b.parent) < top.y - 0.1f)
      {
        // Onto the top of a chest that stands lower than the floor tile here: onto the floor
        // instead, over that chest.
        Target(new Vector3(b.position.x, top.y, b.position.z));
        b = _tile;
        return;
      }
      // Nothing to snap to: onto the floor tile the piece is over.
      if (_floorTiles.Value && ManualPoint(__instance) < 0 && !__result && Zone(ghost, GhostPoints(__instance), kind, out var from, out var at))
      {
        Target(at);
        a = from;
        b = _tile;
        __result = true;
      }
    }

    // The floor tile zone the ghost's centre is over, and where on it the ghost goes: flush with an
    // edge, in the middle, or (wider than the tile) onto the seam; false when over none.
    private static bool Zone(Transform ghost, List<Transform> points, int kind, out Transform from, out Vector3 to)
    {
      from = null;
      to = Vector3.zero;
      var hanging = kind == Hanging; // hangs under a floor, by its top
      var tub = !hanging && Utils.GetPrefabName(ghost.gameObject) == HotTub; // anywhere over a tile: it snaps by its middle
      var byMiddle = hanging || tub;
      // The point placed by: "chain top" for a hanging piece, else the kind's centre (a chest's is
      // "centre (bottom)").
      string mark = Marks[kind] + (hanging ? ChainTop : CentreName(kind));
      foreach (var point in points)
      {
        if (point == null || point.name != mark) continue;
        from = point;
        break;
      }
      if (from == null) return false;
      // The ghost's reach from its centre along each side, by its points.
      float reachX = 0, reachZ = 0;
      // The reaches are world distances along the ghost's local x and z, from its own points with
      // this kind's mark; they stay 0 for pieces placed by their middle.
      var centre = from.localPosition;
      foreach (var point in points)
        if (point != null && !byMiddle && point.name.StartsWith(Marks[kind], StringComparison.Ordinal))
        {
          reachX = Mathf.Max(reachX, Mathf.Abs(point.localPosition.x - centre.x) * ghost.lossyScale.x);
          reachZ = Mathf.Max(reachZ, Mathf.Abs(point.localPosition.z - centre.z) * ghost.lossyScale.z);
        }
      var aim = from.position;
      Transform root = null;
      Vector3[] targets = null;
      var place = default(Vector3);
      var tileStart = 0;
      float height = 0;
      foreach (var floor in Roots)
      {
        var t = TileTargets(floor);
        var local = floor.InverseTransformPoint(aim);
        // Nine targets a tile, in the order TileTargets writes them: f + 4 is the tile's middle, f
        // + 5 its corner on the low x and z lines, f + 8 its corner on the high ones.
        for (int f = 0; f + 9 <= t.Length; f += 9)
        {
          // Near the tile's height (a hanging piece: near the floor's underside), and within the tile.
          height = hanging ? Under(floor) : t[f + 4].y;
          // Within 35 cm of the tile's top (of the floor's underside for a hanging piece), else
          // the next tile is tried.
          if (Mathf.Abs(local.y - height) > 0.35f) continue;
          // 1 cm of slack, so an aim right on a shared edge still finds a tile; the first tile
          // found wins.
          if (local.x < t[f + 5].x - 0.01f || local.x > t[f + 8].x + 0.01f || local.z < t[f + 5].z - 0.01f || local.z > t[f + 8].z + 0.01f) continue;
          root = floor;
          targets = t;
          place = local;
          tileStart = f;
          break;
        }
        if (root != null) break;
      }
      if (root == null) return false;
      var turn = (Quaternion.Inverse(root.rotation) * ghost.rotation).eulerAngles.y;
      var quarters = Mathf.Round(turn / 90);
      // Pieces square to the floor only, within 3 degrees; the hot tub and hanging pieces snap by
      // their middle at any turn.
      if (!byMiddle && Mathf.Abs(turn - quarters * 90) > 3) return false; // turned at a slant: no zone
      // An odd number of quarter turns lays the ghost's x reach along the floor's z axis, so the
      // two reaches swap.
      if (((int)quarters & 1) == 1) { var swap = reachX; reachX = reachZ; reachZ = swap; }
      var lowX = targets[tileStart + 5].x;
      var highX = targets[tileStart + 8].x;
      var lowZ = targets[tileStart + 5].z;
      var highZ = targets[tileStart + 8].z;
      // A piece placed by its middle has zero reach and no overhang, so Aligned puts its middle on
      // an edge line, a corner or the tile's middle; the others may hang 2 cm past the tile's
      // edge.
      var outside = byMiddle ? 0 : 0.02f;
      var x = Aligned(place.x, lowX, highX, reachX, outside);
      var z = Aligned(place.z, lowZ, highZ, reachZ, outside);
      to = root.TransformPoint(new Vector3(x, height, z));
      return true;
    }

    // How low a floor root reaches: where a hanging piece hangs from under it.
    private static float Under(Transform root)
    {
      TileTargets(root);
      return Unders.TryGetValue(root.GetInstanceID(), out var drop) ? drop : 0;
    }

    // Remember what the build ray hit, and where, this frame.
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    [HarmonyPostfix]
    private static void RayHit(bool __result, ref Vector3 point, ref Piece piece)
    {
      _hitPiece = __result ? piece : null;
      _hitPoint = point;
      // The frame number lets OnBeam, OnWall, OnArchEnd and OnTop ignore a hit from an earlier
      // frame.
      _hitFrame = Time.frameCount;
    }

    // A sconce (or a wall stand) aimed at the side of a standing beam: flush against that side,
    // centred on the beam and facing out from it, its height in 25 cm steps from the beam's foot.
    private static bool OnBeam(Transform ghost, List<Transform> points, int kind, out Transform mount, out Vector3 at)
    {
      mount = null;
      at = Vector3.zero;
      // Only this frame's ray hit counts.
      if (_hitFrame != Time.frameCount || _hitPiece == null) return false;
      var turn = Quaternion.identity;
      if (kind == Stand && !Facing(ghost, out turn)) return false;
      foreach (var point in points)
        if (point != null && point.name == Marks[kind] + BackPlate) { mount = point; break; }
      if (mount == null) return false;
      var root = _hitPiece.transform;
      var beam = Bar(root);
      if (beam == null || !beam.Standing) return false;
      var box = beam.Box;
      var local = root.InverseTransformPoint(_hitPoint);
      // The two axes across the beam. The side aimed at is the one on which the hit lies further
      // out, as a fraction of the half width: half widths 0.1 and 0.1 with a hit at 0.09 and 0.02
      // give the first axis, + side.
      int first = (beam.Axis + 1) % 3, second = (beam.Axis + 2) % 3;
      var offFirst = (local[first] - box.center[first]) / Mathf.Max(box.extents[first], 0.01f);
      var offSecond = (local[second] - box.center[second]) / Mathf.Max(box.extents[second], 0.01f);
      var side = Mathf.Abs(offFirst) >= Mathf.Abs(offSecond) ? first : second;
      var sign = (side == first ? offFirst : offSecond) >= 0 ? 1f : -1f;
      var normal = Vector3.zero;
      normal[side] = sign;
      var outward = root.TransformDirection(normal);
      // Flattened: a face pointing up or down leaves too little, and gives no mount.
      outward.y = 0;
      if (outward.sqrMagnitude < 0.01f) return false;
      outward.Normalize();
      var face = box.center;
      face[side] += sign * box.extents[side];
      var onFace = root.TransformPoint(face);
      Vertical(root, box, out var bottom, out var top);
      // A foot at 10.0 and an aim at 10.6 give 10.5; the result is then clamped to the beam's
      // height.
      var height = bottom + Mathf.Round((_hitPoint.y - bottom) / SconceStep) * SconceStep;
      height = Mathf.Clamp(height, bottom, top);
      // LookRotation turns +z outward. A sconce turns a further -90 degrees, so its −x side, where
      // the back plate is, faces the beam; a stand turns by Facing, so its front faces out.
      ghost.rotation = Quaternion.LookRotation(outward) * (kind == Stand ? turn : Quaternion.Euler(0, -90, 0));
      at = new Vector3(onFace.x, height, onFace.z);
      return true;
    }

    // The turn that brings a wall stand's front to face forward.
    private static bool Facing(Transform ghost, out Quaternion turn)
    {
      turn = Quaternion.identity;
      // False until AddPoints has measured that stand prefab.
      if (!StandShapes.TryGetValue(Utils.GetPrefabName(ghost.gameObject), out var shape)) return false;
      // Maps the stand's local front onto +z.
      turn = Quaternion.Inverse(Quaternion.LookRotation(shape.Front));
      return true;
    }

    // A wall stand aimed at a wall (or at a beam lying in one): flush against the side aimed at,
    // facing out, into a corner, flush with an edge or in the middle of the span between the wall's
    // snap point lines; at the height of the beams set into the wall when aimed near them.
    private static bool OnWall(Transform ghost, List<Transform> points, out Transform back, out Vector3 at)
    {
      back = null;
      at = Vector3.zero;
      if (_hitFrame != Time.frameCount || _hitPiece == null) return false;
      foreach (var point in points)
        if (point != null && point.name == Marks[Stand] + BackPlate) { back = point; break; }
      if (back == null || !StandShapes.TryGetValue(Utils.GetPrefabName(ghost.gameObject), out var shape)) return false;
      var root = _hitPiece.transform;
      var wall = WallOf(root);
      // Aimed at a lying beam set into a wall: the wall nearest the aim is used instead.
      if (wall == null)
      {
        var behind = WallBehind(root);
        if (behind == null) return false;
        root = behind;
        wall = WallOf(root);
        if (wall == null) return false;
      }
      var local = root.InverseTransformPoint(_hitPoint);
      // The face aimed at is the side of the box centre the hit lies on, along the wall's thin
      // axis.
      var sign = local[wall.Normal] >= wall.Box.center[wall.Normal] ? 1f : -1f;
      var normal = Vector3.zero;
      normal[wall.Normal] = sign;
      var outward = root.TransformDirection(normal);
      outward.y = 0;
      if (outward.sqrMagnitude < 0.01f) return false;
      outward.Normalize();
      // Both spans must be at least 0.9 in the wall's local units.
      if (!Span(wall.LinesAcross, local[wall.Across], out var left, out var right) || !Span(wall.LinesUp, local[wall.Up], out var low, out var high)) return false;
      ghost.rotation = Quaternion.LookRotation(outward) * Quaternion.Inverse(Quaternion.LookRotation(shape.Front));
      var ghostScale = ghost.lossyScale;
      var wallScale = root.lossyScale;
      // The stand's half size in the wall's local units: its half width times its own scale, over
      // the wall's scale on that axis.
      var halfWide = shape.Box.extents[shape.Wide] * Mathf.Abs(ghostScale[shape.Wide]) / Mathf.Max(0.01f, Mathf.Abs(wallScale[wall.Across]));
      var halfHigh = shape.Box.extents.y * Mathf.Abs(ghostScale.y) / Mathf.Max(0.01f, Mathf.Abs(wallScale[wall.Up]));
      var spot = wall.Box.center;
      spot[wall.Normal] += sign * wall.Box.extents[wall.Normal];
      // No overhang: the stand stays within the span.
      spot[wall.Across] = Aligned(local[wall.Across], left, right, halfWide, 0);
      spot[wall.Up] = Aligned(local[wall.Up], low, high, halfHigh, 0);
      at = root.TransformPoint(spot);
      // Near beams set into the wall, the height moves to the middle of their band.
      if (BandMiddle(root, outward, at, out var middle)) at.y = middle;
      return true;
    }

    private static int PieceMask
    {
      get
      {
        // Worked out on first use and kept.
        if (_pieceMask < 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        return _pieceMask;
      }
    }

    // The lowest and highest world height of a local box.
    private static void Vertical(Transform root, Bounds box, out float bottom, out float top)
    {
      bottom = float.MaxValue;
      top = float.MinValue;
      // All eight corners, since the box may be turned.
      for (int x = -1; x <= 1; x += 2)
        for (int y = -1; y <= 1; y += 2)
          for (int z = -1; z <= 1; z += 2)
          {
            var height = root.TransformPoint(box.center + Vector3.Scale(box.extents, new Vector3(x, y, z))).y;
            bottom = Mathf.Min(bottom, height);
            top = Mathf.Max(top, height);
          }
    }

    // The beams lying along a wall around a point: the middle of the band they make (touching ones
    // make one) nearest the aimed height, if within 30 cm of it.
    private static bool BandMiddle(Transform wallRoot, Vector3 normal, Vector3 at, out float middle)
    {
      middle = 0;
      // Half extents 0.6 x 0.9 x 0.6 around the spot, turned to the wall; colliders past the 64
      // the buffer holds go unseen.
      int count = Physics.OverlapBoxNonAlloc(at, new Vector3(0.6f, 0.9f, 0.6f), BandHits, Quaternion.LookRotation(normal), PieceMask);
      var bands = new List<Vector2>();
      for (int i = 0; i < count; i++)
      {
        var piece = BandHits[i] != null ? BandHits[i].GetComponentInParent<Piece>() : null;
        if (piece == null || piece.transform == wallRoot) continue;
        var root = piece.transform;
        var beam = Bar(root);
        if (beam == null || beam.Standing) continue;
        var along = Direction(root, beam.Axis);
        // Only beams lying level (within 0.2 of up) and along the wall (within 0.2 of its normal).
        if (Mathf.Abs(along.y) > 0.2f || Mathf.Abs(Vector3.Dot(along, normal)) > 0.2f) continue;
        Vertical(root, beam.Box, out var bottom, out var top);
        var band = new Vector2(bottom, top);
        if (!bands.Contains(band)) bands.Add(band);
      }
      if (bands.Count == 0) return false;
      bands.Sort((x, y) => x.x.CompareTo(y.x));
      var merged = new List<Vector2>();
      foreach (var band in bands)
      {
        int last = merged.Count - 1;
        // Bands within 5 cm merge: 2.00 to 2.20 and 2.22 to 2.40 make one band, middle 2.20.
        if (last >= 0 && band.x <= merged[last].y + 0.05f) merged[last] = new Vector2(merged[last].x, Mathf.Max(merged[last].y, band.y));
        else merged.Add(band);
      }
      var aimed = _hitPoint.y;
      var best = float.MaxValue;
      foreach (var band in merged)
      {
        // Zero inside a band, else the distance to its nearer edge; the nearest band within 30 cm
        // wins.
        var gap = aimed < band.x ? band.x - aimed : aimed > band.y ? aimed - band.y : 0;
        if (gap > 0.3f || gap >= best) continue;
        best = gap;
        middle = (band.x + band.y) * 0.5f;
      }
      return best < float.MaxValue;
    }

    // The wall a lying beam is set into: the one nearest the aimed point.
    private static Transform WallBehind(Transform beamRoot)
    {
      var beam = Bar(beamRoot);
      if (beam == null || beam.Standing) return null;
      var scale = beamRoot.lossyScale;
      // The beam's world half size plus 10 cm each way, so walls it touches are caught.
      var half = new Vector3(beam.Box.extents.x * Mathf.Abs(scale.x), beam.Box.extents.y * Mathf.Abs(scale.y), beam.Box.extents.z * Mathf.Abs(scale.z)) + Vector3.one * 0.1f;
      int count = Physics.OverlapBoxNonAlloc(beamRoot.TransformPoint(beam.Box.center), half, BandHits, beamRoot.rotation, PieceMask);
      Transform nearest = null;
      var best = float.MaxValue;
      for (int i = 0; i < count; i++)
      {
        var piece = BandHits[i] != null ? BandHits[i].GetComponentInParent<Piece>() : null;
        if (piece == null || piece.transform == beamRoot || WallOf(piece.transform) == null) continue;
        // Nearest by the point of the hit collider closest to the aim.
        var distance = (BandHits[i].ClosestPoint(_hitPoint) - _hitPoint).sqrMagnitude;
        if (distance >= best) continue;
        best = distance;
        nearest = piece.transform;
      }
      return nearest;
    }

    // A wall stand aimed at the end of a Grausten arch: centred on its end, facing along the arch.
    private static bool OnArchEnd(Transform ghost, List<Transform> points, out Transform back, out Vector3 at)
    {
      back = null;
      at = Vector3.zero;
      if (_hitFrame != Time.frameCount || _hitPiece == null) return false;
      var arch = _hitPiece.transform;
      if (Utils.GetPrefabName(arch.gameObject).IndexOf("pillar_arch", StringComparison.OrdinalIgnoreCase) < 0) return false;
      foreach (var point in points)
        if (point != null && point.name == Marks[Stand] + BackPlate) { back = point; break; }
      if (back == null || !StandShapes.TryGetValue(Utils.GetPrefabName(ghost.gameObject), out var shape)) return false;
      Transform upper = null, lower = null;
      for (int i = 0; i < arch.childCount; i++)
      {
        var child = arch.GetChild(i);
        // The arch's own snap points named with "center" and "top" or "bottom" mark its two ends;
        // both are needed.
        if (!child.CompareTag("snappoint") || child.name.IndexOf("center", StringComparison.OrdinalIgnoreCase) < 0) continue;
        if (child.name.IndexOf("top", StringComparison.OrdinalIgnoreCase) >= 0) upper = child;
        else if (child.name.IndexOf("bottom", StringComparison.OrdinalIgnoreCase) >= 0) lower = child;
      }
      if (upper == null || lower == null) return false;
      var end = upper.localPosition;
      var span = end - lower.localPosition;
      var rise = Mathf.Abs(span.y);
      span.y = 0;
      if (span.sqrMagnitude < 0.01f || rise < 0.1f) return false;
      // Horizontal, from the lower end towards the upper one: the stand faces along the arch past
      // its upper end.
      var outward = arch.TransformDirection(span.normalized);
      outward.y = 0;
      if (outward.sqrMagnitude < 0.01f) return false;
      outward.Normalize();
      var endAt = arch.TransformPoint(end);
      // A quarter of the rise. With a 2 m rise at scale 1, the aim may be 0.5 m plus 15 cm off the
      // end up, down or sideways, and within 15 cm of the end's plane.
      var reach = rise * SconceStep * Mathf.Abs(arch.lossyScale.y);
      var off = _hitPoint - endAt;
      var sideways = Vector3.Cross(Vector3.up, outward);
      if (Mathf.Abs(Vector3.Dot(off, outward)) > 0.15f || Mathf.Abs(off.y) > reach + 0.15f || Mathf.Abs(Vector3.Dot(off, sideways)) > reach + 0.15f) return false;
      ghost.rotation = Quaternion.LookRotation(outward) * Quaternion.Inverse(Quaternion.LookRotation(shape.Front));
      // 2 cm out from the end, times the arch's x scale.
      at = endAt + outward * (0.02f * Mathf.Abs(arch.lossyScale.x));
      return true;
    }

    // The span between two neighbouring lines that a value lies in; false when under 0.9 m.
    private static bool Span(List<float> lines, float value, out float low, out float high)
    {
      low = high = 0;
      if (lines.Count < 2) return false;
      int i = 0;
      while (i + 2 < lines.Count && value > lines[i + 1]) i++;
      low = lines[i];
      high = lines[i + 1];
      return high - low >= 0.9f;
    }

    // A wall: an upright flat piece, at least 0.9 m high and wide and no thicker than about a metre,
    // whose snap points lie on lines at least 0.9 m apart each way; null for anything else.
    private static Wall WallOf(Transform root)
    {
      var id = root.GetInstanceID();
      if (Walls.TryGetValue(id, out var wall)) return wall;
      // As with Kinds: dropped whole past the cap and refilled on demand.
      if (Walls.Count > 50000) Walls.Clear();
      wall = null;
      if (Kind(root) == None && ModelBox(root, out var box))
      {
        int up = -1;
        // Only one axis can reach |y| 0.98 (within about 11.5 degrees of up); none means the piece
        // is not upright.
        for (int axis = 0; axis < 3; axis++)
          if (Mathf.Abs(Direction(root, axis).y) >= 0.98f) up = axis;
        if (up >= 0)
        {
          var scale = root.lossyScale;
          var size = new Vector3(box.size.x * Mathf.Abs(scale.x), box.size.y * Mathf.Abs(scale.y), box.size.z * Mathf.Abs(scale.z));
          int first = (up + 1) % 3, second = (up + 2) % 3;
          // The thinner horizontal axis is the wall's normal.
          int thin = size[first] <= size[second] ? first : second;
          int across = thin == first ? second : first;
          // World sizes: at least 0.9 m high and across, at most 1.05 m thick, and thinner than
          // 0.8 of the smaller of the other two.
          if (size[up] >= 0.9f && size[across] >= 0.9f && size[thin] <= 1.05f && size[thin] < 0.8f * Mathf.Min(size[up], size[across]))
          {
            var acrossValues = new List<float>();
            var upValues = new List<float>();
            for (int i = 0; i < root.childCount; i++)
            {
              var child = root.GetChild(i);
              if (!child.CompareTag("snappoint")) continue;
              acrossValues.Add(child.localPosition[across]);
              upValues.Add(child.localPosition[up]);
            }
            if (acrossValues.Count >= 2)
            {
              var linesAcross = Lines(acrossValues);
              var linesUp = Lines(upValues);
              // Lines come from the local positions of all snap points and must span at least 0.9
              // each way.
              if (linesAcross[linesAcross.Count - 1] - linesAcross[0] >= 0.9f && linesUp[linesUp.Count - 1] - linesUp[0] >= 0.9f)
                wall = new Wall { Box = box, Normal = thin, Across = across, Up = up, LinesAcross = linesAcross, LinesUp = linesUp };
            }
          }
        }
      }
      // A null is cached too, so a piece that is no wall is not measured again.
      Walls[id] = wall;
      return wall;
    }

    // A beam: a long thin piece, square to the world's up, with snap points near both its ends;
    // null for anything else.
    private static Beam Bar(Transform root)
    {
      var id = root.GetInstanceID();
      if (Beams.TryGetValue(id, out var beam)) return beam;
      // As with Kinds: dropped whole past the cap and refilled on demand.
      if (Beams.Count > 50000) Beams.Clear();
      beam = null;
      // Pieces of a kind of ours are never beams.
      if (Kind(root) == None && ModelBox(root, out var box))
      {
        var scale = root.lossyScale;
        var size = new Vector3(box.size.x * Mathf.Abs(scale.x), box.size.y * Mathf.Abs(scale.y), box.size.z * Mathf.Abs(scale.z));
        // The longest world side is the beam's axis; ties go to x, then y.
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        float length = size[axis], width = size[(axis + 1) % 3], depth = size[(axis + 2) % 3];
        int up = -1;
        for (int i = 0; i < 3; i++)
          if (Mathf.Abs(Direction(root, i).y) >= 0.98f) up = i;
        bool ahead = false, behind = false;
        for (int i = 0; i < root.childCount; i++)
        {
          var child = root.GetChild(i);
          if (!child.CompareTag("snappoint")) continue;
          var along = child.localPosition[axis] - box.center[axis];
          // Snap points past 60 % of the half length on both sides: a 2 m beam needs points more
          // than 0.6 m from its middle at each end.
          if (along > box.extents[axis] * 0.6f) ahead = true;
          if (along < -box.extents[axis] * 0.6f) behind = true;
        }
        // A 2 m by 0.2 m beam passes (2 is at least 1.5 x 0.2); a 1 m by 0.8 m plank fails (1 is
        // under 1.2).
        if (up >= 0 && length >= 0.9f && width <= 1.05f && depth <= 1.05f && length >= 1.5f * Mathf.Max(width, depth) && ahead && behind)
          beam = new Beam { Box = box, Axis = axis, Up = up };
      }
      Beams[id] = beam;
      return beam;
    }

    private static Vector3 Direction(Transform root, int axis)
    {
      // Axis indices 0, 1 and 2 stand for the root's x, y and z.
      switch (axis)
      {
        case 0: return root.right;
        case 1: return root.up;
        default: return root.forward;
      }
    }

    // A light aimed at a beam: centred on top of a standing one (aimed no lower than 50 cm under
    // its top), or on top of a lying one at an end or in the middle, by where it is aimed.
    private static bool OnTop(Transform ghost, List<Transform> points, out Transform from, out Vector3 to)
    {
      from = null;
      to = Vector3.zero;
      if (_hitFrame != Time.frameCount || _hitPiece == null) return false;
      foreach (var point in points)
        if (point != null && point.name == Marks[Light] + CentreName(Light)) { from = point; break; }
      if (from == null) return false;
      var root = _hitPiece.transform;
      var beam = Bar(root);
      if (beam == null) return false;
      var box = beam.Box;
      var up = beam.Up;
      // The top is the face on the world-up side, whichever way the up axis points.
      var sign = Direction(root, up).y >= 0 ? 1f : -1f;
      var top = box.center;
      top[up] += sign * box.extents[up];
      if (beam.Standing)
      {
        to = root.TransformPoint(top);
        // A standing beam counts only when aimed no lower than 50 cm under its top.
        return _hitPoint.y >= to.y - 0.5f;
      }
      float reach = 0;
      foreach (var point in points)
        if (point != null)
        {
          var off = point.localPosition - from.localPosition;
          // The ghost's largest horizontal reach from its centre point, then put in the beam's
          // local units along its axis.
          reach = Mathf.Max(reach, Mathf.Max(Mathf.Abs(off.x) * ghost.lossyScale.x, Mathf.Abs(off.z) * ghost.lossyScale.z));
        }
      reach /= Mathf.Max(0.01f, Mathf.Abs(root.lossyScale[beam.Axis]));
      var local = root.InverseTransformPoint(_hitPoint);
      var axis = beam.Axis;
      // No overhang: flush with an end, or centred when aimed at the middle third.
      top[axis] = Aligned(local[axis], box.center[axis] - box.extents[axis], box.center[axis] + box.extents[axis], reach, 0);
      to = root.TransformPoint(top);
      return true;
    }

    // Where along a span a piece reaching `half` from its middle goes, by the third of the span
    // aimed at: flush with the low end (`over` past it), in the middle, or flush with the high end;
    // a piece wider than the span goes with its middle onto an end or the middle.
    private static float Aligned(float aimed, float low, float high, float half, float over)
    {
      // For a 2 m tile from -1 to 1, with half 0.4 and over 0.02: an aim under -0.33 gives -0.62,
      // over 0.33 gives 0.62, in between 0. With half 1.5 (3 m, more than 2.05) the middle goes to
      // -1, 1 or 0 instead.
      var span = high - low;
      // 5 cm of slack: a piece just the span's width still goes flush rather than onto the seam.
      if (2 * half > span + 0.05f)
      {
        if (aimed < low + span / 3) return low;
        if (aimed > high - span / 3) return high;
        return (low + high) * 0.5f;
      }
      if (aimed < low + span / 3) return low + half - over;
      if (aimed > high - span / 3) return high - half + over;
      return (low + high) * 0.5f;
    }

    // The one target the game snaps to when a spot of our own is chosen.
    private static void Target(Vector3 at)
    {
      // There is one target transform only; each call moves it, so its place holds only until the
      // next pick. It lives under a holder kept across scene loads, and OnDestroy destroys that
      // holder.
      if (_tile == null)
      {
        var holder = new GameObject("FentetorChestSnapping");
        DontDestroyOnLoad(holder);
        _tile = new GameObject("Floor tile").transform;
        _tile.SetParent(holder.transform, false);
      }
      _tile.position = at;
    }

    // The game's pick again, among the points of the same kind only (or of other pieces too, if set);
    // with a chosen snap point, the floor tile targets of the floors whose points are near as well.
    private static void Pick(Player player, float maxDistance, int kind, ref Transform a, ref Transform b, ref bool result)
    {
      var ghostPoints = GhostPoints(player);
      var nearPoints = NearPoints(player);
      var manual = ManualPoint(player);
      Transform from = null, to = null;
      var best = float.MaxValue;
      var onTile = false;
      var tileAt = Vector3.zero;
      Roots.Clear();
      foreach (var near in nearPoints)
      {
        if (near == null) continue;
        var owner = near.parent;
        var ownerKind = Kind(owner);
        // Floors are gathered before the filter below, so their tile targets count even where
        // their own points are skipped; with floor tiles off none are gathered, and Zone then
        // finds nothing.
        if (kind != None && ownerKind == None && _floorTiles.Value && owner != null) Roots.Add(owner);
        // Plain pieces pick only among plain pieces' points. Ours pick among their own kind, and
        // among plain pieces' points too when "Snap to other pieces" is on. Hanging pieces,
        // sconces and stands never pick among each other.
        if (!(kind == None ? ownerKind == None : ownerKind == kind && kind != Hanging && kind != Sconce && kind != Stand || ownerKind == None && _otherPieces.Value)) continue;
        var nearAt = near.position;
        for (int i = 0; i < ghostPoints.Count; i++)
        {
          if (manual >= 0 && i != manual || ghostPoints[i] == null) continue;
          var distance = Vector3.Distance(ghostPoints[i].position, nearAt);
          if (distance > maxDistance || distance >= best) continue;
          best = distance;
          from = ghostPoints[i];
          to = near;
        }
      }
      foreach (var root in Roots)
      {
        // Tile targets compete here only when one of the ghost's snap points is chosen by hand;
        // without one, ChooseSnap places by Zone instead.
        if (manual < 0) break;
        foreach (var target in TileTargets(root))
        {
          // A hanging piece aims at the floor's underside, not its top.
          var world = root.TransformPoint(kind == Hanging ? new Vector3(target.x, Under(root), target.z) : target);
          for (int i = 0; i < ghostPoints.Count; i++)
          {
            if (manual >= 0 && i != manual || ghostPoints[i] == null) continue;
            var distance = Vector3.Distance(ghostPoints[i].position, world);
            if (distance > maxDistance || distance >= best) continue;
            best = distance;
            from = ghostPoints[i];
            onTile = true;
            tileAt = world;
          }
        }
      }
      // A tile target beat every near point: the game is pointed at the shared target, moved
      // there.
      if (onTile)
      {
        Target(tileAt);
        to = _tile;
      }
      a = from;
      b = to;
      // No point within maxDistance leaves a and b null and the result false.
      result = from != null;
    }

    // A floor root's tile targets, nine a tile (the middles of its four edges, its middle, then its
    // four corners) for each tile between the lines its top snap points lie on; none when the root
    // is no floor. Also remembers how low the root reaches.
    private static Vector3[] TileTargets(Transform root)
    {
      var id = root.GetInstanceID();
      if (Tiles.TryGetValue(id, out var targets)) return targets;
      // Unders is filled only alongside Tiles, so both go together.
      if (Tiles.Count > 50000)
      {
        Tiles.Clear();
        Unders.Clear();
      }
      targets = new Vector3[0];
      float highest = float.MinValue, lowest = float.MaxValue;
      for (int i = 0; i < root.childCount; i++)
      {
        var child = root.GetChild(i);
        if (!child.CompareTag("snappoint")) continue;
        highest = Mathf.Max(highest, child.localPosition.y);
        lowest = Mathf.Min(lowest, child.localPosition.y);
      }
      var xs = new List<float>();
      var zs = new List<float>();
      int count = 0;
      for (int i = 0; i < root.childCount; i++)
      {
        var child = root.GetChild(i);
        // Only points within 5 cm of the highest count: the grid of the top face.
        if (!child.CompareTag("snappoint") || child.localPosition.y < highest - 0.05f) continue;
        xs.Add(child.localPosition.x);
        zs.Add(child.localPosition.z);
        count++;
      }
      var linesX = Lines(xs);
      var linesZ = Lines(zs);
      // At least four top points spanning 0.9 each way; anything else is no floor, and an empty
      // array is cached.
      if (count >= 4 && linesX[linesX.Count - 1] - linesX[0] >= 0.9f && linesZ[linesZ.Count - 1] - linesZ[0] >= 0.9f)
      {
        var boxed = LocalBox(root, out var box);
        // Targets sit at the higher of the top points and the colliders' top, so pieces stand on
        // the surface.
        var y = boxed ? Mathf.Max(highest, box.max.y) : highest;
        // The underside is the colliders' bottom, else the lowest snap point.
        Unders[id] = boxed ? box.min.y : lowest;
        // Lines -1, 1 each way give one tile and 9 targets; lines -2, 0, 2 each way give four
        // tiles and 36.
        targets = new Vector3[9 * (linesX.Count - 1) * (linesZ.Count - 1)];
        int n = 0;
        for (int i = 0; i + 1 < linesX.Count; i++)
          for (int j = 0; j + 1 < linesZ.Count; j++)
          {
            float x0 = linesX[i], x1 = linesX[i + 1], z0 = linesZ[j], z1 = linesZ[j + 1];
            float midX = (x0 + x1) * 0.5f, midZ = (z0 + z1) * 0.5f;
            targets[n++] = new Vector3(midX, y, z0);
            targets[n++] = new Vector3(midX, y, z1);
            targets[n++] = new Vector3(x0, y, midZ);
            targets[n++] = new Vector3(x1, y, midZ);
            targets[n++] = new Vector3(midX, y, midZ);
            targets[n++] = new Vector3(x0, y, z0);
            targets[n++] = new Vector3(x0, y, z1);
            targets[n++] = new Vector3(x1, y, z0);
            targets[n++] = new Vector3(x1, y, z1);
          }
      }
      Tiles[id] = targets;
      return targets;
    }

    // The distinct values (more than 5 cm apart), sorted; just the outer two when any two are closer
    // than a tile; a single one twice.
    private static List<float> Lines(List<float> values)
    {
      var lines = new List<float>();
      // No values give one line at 0, and a single value gives that value twice: either way last
      // minus first is 0, so the callers' 0.9 m checks fail.
      if (values.Count == 0)
      {
        lines.Add(0);
        return lines;
      }
      // Sorts the caller's list in place.
      values.Sort();
      foreach (var value in values)
        if (lines.Count == 0 || value - lines[lines.Count - 1] > 0.05f) lines.Add(value);
      for (int i = 1; i < lines.Count; i++)
        if (lines[i] - lines[i - 1] < MinTile) return new List<float> { lines[0], lines[lines.Count - 1] };
      if (lines.Count == 1) lines.Add(lines[0]);
      return lines;
    }

    /// <summary>
    /// Box is local to the root; Axis is its longest side, Up the axis pointing up.
    /// </summary>
    private class Beam
    {
      public Bounds Box;
      public int Axis;
      public int Up;
      /// <summary>
      /// Standing when the long side is the upright one.
      /// </summary>
      public bool Standing { get { return Axis == Up; } }
    }

    /// <summary>
    /// Axis indices into the root's local box: Normal is the thin axis.
    /// </summary>
    private class Wall
    {
      public Bounds Box;
      public int Normal;
      public int Across;
      public int Up;
      public List<float> LinesAcross;
      public List<float> LinesUp;
    }

    /// <summary>
    /// Front is a local unit vector along the plaque axis.
    /// </summary>
    private class StandShape
    {
      public Vector3 Front;
      public int Wide;
      public Bounds Box;
    }
  }
}

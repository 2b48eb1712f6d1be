/*
 * Adds one hammer tool per wood type listed in WoodShapes.Types, each cloned from the hammer's
 * repair piece. Clicking a placed piece with a tool starts a coroutine instead of building. The
 * coroutine replaces the hovered piece with its counterpart in that wood, or, with the configured
 * key held, every piece of the clicked piece's wood found in the connected building. Update
 * retries Sync until the tools sit on the hammer of the current ObjectDB, and OnDestroy takes them
 * off again. Swap checks unlocks, stations and materials, pays from the inventory and then the
 * nearest accessible chests gathered by the Container.Awake postfix, and finally removes and
 * re-places each piece.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using DrabeDex;
using HarmonyLib;
using UnityEngine;

namespace WoodSwap
{
    /// <summary>
    /// Replaces the wooden wall/door/floor you click with the same shape in another wood, keeping its place and
    /// snap points. Hold the key to instead re-wood every connected piece of the clicked piece's wood in the
    /// whole building. The new pieces cost the materials.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(DrabeDex.DrabeDex.Guid)]
    [HarmonyPatch]
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// These three constants feed the BepInPlugin attribute on the class; Guid is the identity
        /// BepInEx uses for this plugin.
        /// </summary>
        public const string Guid = "fentetor.valheim.woodswap";
        public const string Name = "Fentetor's Wood Swap";
        public const string Version = "1.0.0";

        // Marks the hammer pieces that are this mod's tools.
        private const string Prefix = "piece_woodswap_";

        /// <summary>Upper bound on the pieces one whole-building search visits.</summary>
        private const int MostVisited = 20000;

        /// <summary>
        /// Read when a click happens and when tool descriptions are written, so a description shows
        /// the key that was set when its tool was made.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> _buildingKey;
        /// <summary>
        /// Caps the list left after filtering by wood, within the bound range of 10 to 2000.
        /// </summary>
        private static ConfigEntry<int> _maxPieces;
        /// <summary>
        /// Meters; ChestInventories squares it and compares it with squared distances, so 50
        /// becomes 2500.
        /// </summary>
        private static ConfigEntry<float> _chestRange;

        private static ManualLogSource _log;
        private static Plugin _instance;
        /// <summary>
        /// Created in Awake and read in MakeTools, so Awake has to run before the first Sync builds
        /// tools.
        /// </summary>
        private static DrabeDex.IconSheet _icons;

        /// <summary>
        /// Index i holds the tool for WoodShapes.Types[i]; TryPlacePrefix recovers the wood type
        /// from a tool's position in this list.
        /// </summary>
        private static readonly List<GameObject> Tools = new List<GameObject>();
        /// <summary>
        /// Every Container that has run Awake, including ones later destroyed; ChestInventories
        /// drops those through Unity's null check before reading the set.
        /// </summary>
        private static readonly HashSet<Container> Containers = new HashSet<Container>();

        /// <summary>
        /// Handles to non-public game members, resolved once when the class loads and used later
        /// through Invoke or the field-ref delegates.
        /// </summary>
        private static readonly MethodInfo CheckAccessMethod =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        private static readonly MethodInfo BuildStamina =
            AccessTools.Method(typeof(Player), "GetBuildStamina");
        /// <summary>
        /// When this field is true, Swap skips the unlock, station and material checks and charges
        /// nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> NoPlacementCost =
            AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        /// <summary>
        /// The build menu's cached piece list; Refresh clears it so the menu picks up the added or
        /// removed tools.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildUi, List<Piece>> MenuScratch =
            AccessTools.FieldRefAccess<BuildUi, List<Piece>>("m_tempPieces");
        private static readonly MethodInfo UpdateKnown =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        private static readonly MethodInfo UpdateAvailable =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        private static readonly MethodInfo RightItem =
            AccessTools.Method(typeof(Humanoid), "GetRightItem");


        /// <summary>
        /// Runs after every Container's Awake, so wagons and ship storage land here too and are
        /// filtered out in ChestInventories.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void ContainerAwake(Container __instance)
        {
            Containers.Add(__instance);
        }

        /// <summary>
        /// Inactive parent kept across scene loads; clones placed under it are inactive in the
        /// hierarchy, so they exist only as prefabs for the hammer.
        /// </summary>
        private static GameObject _holder;

        /// <summary>
        /// Config entries are bound before the carry-over, because the carry-over writes into those
        /// same entries.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            _log = Logger;

            _buildingKey = Config.Bind("Wood Swap", "Whole building key", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold this key while clicking with a Wood Swap tool to swap every piece of the clicked piece's wood in that building.");
            _maxPieces = Config.Bind("Wood Swap", "Max pieces per whole-building swap", 300,
                new ConfigDescription("Most pieces one whole-building swap may change (safety limit).",
                    new AcceptableValueRange<int>(10, 2000)));
            _chestRange = Config.Bind("Wood Swap", "Chest range (m)", 50f,
                new ConfigDescription("Missing materials are taken from chests up to this many meters away.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // The carry-over runs only when FirstTime returns true for this key.
            if (FirstTime("from roof swap"))
            {
                FromRoofSwap();
            }

            _icons = new DrabeDex.IconSheet(typeof(Plugin).Assembly, "WoodSwap.CreativeIcons",
                w => _log?.LogWarning(w));

            // Force a rebuild so the tools are added even if the hammer's list was built before this loaded.
            _syncedDb = null;
            // Given this class, which holds the HarmonyPatch methods for Container.Awake and
            // Player.TryPlacePiece.
            PatchModule(typeof(Plugin));
        }

        /// <summary>
        /// Reads an older settings file as INI text. A section header switches whether the
        /// following lines count, and a counted line "key = value" whose key is in the map sets
        /// that entry. For example, "Whole roof key = LeftShift" inside the matching section sets
        /// _buildingKey from "LeftShift".
        /// </summary>
        private void FromRoofSwap()
        {
            try
            {
                string old = Path.Combine(Paths.ConfigPath, "fentetor.valheim.building.cfg");
                if (!File.Exists(old))
                {
                    return;
                }

                // Ordinal comparison, so an old key must match exactly, case included.
                Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal) {
                    { "Whole roof key", _buildingKey },
                    { "Max pieces per whole-roof swap", _maxPieces },
                    { "Chest range (m)", _chestRange },
                };
                bool ours = false;
                foreach (string line in File.ReadAllLines(old))
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        // Every header resets the flag, so only lines directly under the matching
                        // section are applied.
                        ours = trimmed == "[Roof Swap - Roof Swap]";
                        continue;
                    }
                    // Requiring mark > 0 rules out a line that starts with " = " and so has an
                    // empty key.
                    int mark = trimmed.IndexOf(" = ", StringComparison.Ordinal);
                    if (ours && !trimmed.StartsWith("#") && mark > 0
                        && entries.TryGetValue(trimmed.Substring(0, mark).Trim(), out ConfigEntryBase entry))
                    {
                        // mark + 3 skips the " = " separator; the entry parses the text as its own
                        // type.
                        entry.SetSerializedValue(trimmed.Substring(mark + 3));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning and swallowed, so a bad old file does not
                // stop Awake.
                Logger.LogWarning("Roof Swap's settings not carried over: " + ex.Message);
            }
        }

        /// <summary>
        /// Sync is called every frame but does work only when a new ObjectDB appears; after one
        /// exception, _failed stops all further attempts for this plugin instance.
        /// </summary>
        private void Update()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                Sync();
            }
            catch (Exception ex)
            {
                _failed = true;
                Logger.LogError("Adding the Wood Swap tools to the hammer failed: " + ex);
            }
        }

        private void OnDestroy()
        {
            // Only the tools are taken off the hammer.
            PieceTable existing = HammerTable();
            // RemoveAll matches on the name prefix, so the hammer's own pieces stay.
            existing?.m_pieces.RemoveAll(IsTool);
            Refresh(Player.m_localPlayer);
            if (_holder != null)
            {
                Destroy(_holder);
            }

            Tools.Clear();
            // Clearing this lets another plugin instance add the tools again to the same ObjectDB.
            _syncedDb = null;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // === Tools on the hammer ===============================================================================

        private static bool IsTool(GameObject prefab)
        {
            // Clones get their names from Prefix in MakeTools, so this test picks out exactly the
            // tools.
            return prefab != null && prefab.name.StartsWith(Prefix, StringComparison.Ordinal);
        }

        private static PieceTable HammerTable()
        {
            // Each link may be null; a null result makes Sync wait and makes OnDestroy skip the
            // removal.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData?.m_shared?.m_buildPieces : null;
        }

        /// <summary>The <see cref="ObjectDB"/> the tools were last added for.</summary>
        private static ObjectDB _syncedDb;

        /// <summary>
        /// Adds the tools to the hammer once per <see cref="ObjectDB"/>, as soon as the local player exists,
        /// and makes them known to the player.
        /// </summary>
        private static void Sync()
        {
            Player player = Player.m_localPlayer;
            // The ObjectDB comparison makes this run once per database: a new ObjectDB instance
            // triggers a new add, and the same one returns at once.
            if (ObjectDB.instance == null || ObjectDB.instance == _syncedDb || ZNetScene.instance == null
                || player == null)
            {
                return;
            }

            PieceTable table = HammerTable();
            if (table == null)
            {
                return;
            }

            // Stored before MakeTools, so when no repair piece exists the error is logged once for
            // this ObjectDB rather than every frame.
            _syncedDb = ObjectDB.instance;

            // Removed first so the tools never appear twice.
            table.m_pieces.RemoveAll(IsTool);
            if (!MakeTools(table))
            {
                return;
            }
            table.m_pieces.AddRange(Tools);
            foreach (GameObject tool in Tools)
            {
                // Adding each tool's display name to the known recipes lets the player use the
                // tools without unlocking anything.
                KnownRecipes(player).Add(tool.GetComponent<Piece>().m_name);
            }

            Refresh(player);
        }

        private static void Refresh(Player player)
        {
            if (player == null)
            {
                return;
            }
            // These private update methods rebuild the player's known and available piece lists
            // from the hammer table.
            UpdateKnown.Invoke(player, null);
            UpdateAvailable.Invoke(player, null);
            BuildUi menu = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (menu != null)
            {
                MenuScratch(menu).Clear(); // The menu's cached rows keep the old piece list until rebuilt.
            }
        }

        private static bool MakeTools(PieceTable table)
        {
            // Existing clones are reused only if there is one per wood type and none has been
            // destroyed, which Unity's null check detects.
            if (Tools.Count == WoodShapes.Types.Length && Tools.All(t => t != null))
            {
                return true;
            }

            Tools.Clear();
            // The first repair piece is the template, so each tool inherits its prefab and
            // behavior except for the fields overwritten below.
            GameObject template = table.m_pieces.FirstOrDefault(p =>
                p != null && p.GetComponent<Piece>() != null && p.GetComponent<Piece>().m_repairPiece);
            if (template == null)
            {
                _log?.LogError("The hammer's repair tool was not found, no Wood Swap tools.");
                return false;
            }

            if (_holder == null)
            {
                _holder = new GameObject("TelvoRo_WoodSwap");
                _holder.SetActive(false);
                DontDestroyOnLoad(_holder);
            }
            for (int type = 0; type < WoodShapes.Types.Length; type++)
            {
                string wood = WoodShapes.Types[type];
                // Instantiated under the inactive holder with worldPositionStays false.
                GameObject clone = Instantiate(template, _holder.transform, false);
                // A wood named "Dark Wood" gives "piece_woodswap_darkwood"; the names must differ
                // per wood, because TryPlacePrefix matches tools by name.
                clone.name = Prefix + wood.Replace(" ", "").ToLowerInvariant();
                Piece piece = clone.GetComponent<Piece>();
                piece.m_repairPiece = false;                 // not one of the hammer's own tools
                piece.m_removePiece = false;
                piece.m_name = "Wood Swap: " + wood;
                piece.m_description = $"Click a wooden building piece: it becomes {wood}, the same shape on the "
                    + $"same snap points. Hold {_buildingKey.Value} for every piece of that wood in the building. "
                    + "Costs the new pieces' materials (from your inventory and nearby chests); the old ones drop theirs.";
                piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                // The tool itself costs nothing; Swap works out the real cost from the new pieces.
                piece.m_resources = new Piece.Requirement[0];
                piece.m_craftingStation = null;
                piece.m_canRotate = true;

                // Each tool shows its own icon, falling back to the icon of a piece in that wood.
                Sprite plain = WoodShapes.PieceOf(WoodShapes.IconPieces[type])?.m_icon;
                // The ?? covers the case where For returns null.
                piece.m_icon = _icons.For(WoodShapes.ToolId(type), plain) ?? plain;
                Tools.Add(clone);
            }
            return true;
        }

        // === Placement interception (the tool never really builds) =============================================

        /// <summary>Set while a swap runs, so further clicks are ignored until it is done.</summary>
        private static bool _busy;
        private static bool _failed;

        /// <summary>
        /// Pairs a piece to remove with the shape, offset and rotation that replace it.
        /// </summary>
        private class Job
        {
            public Piece Old;
            public WoodShapes.Fit Fit;
        }

        /// <summary>
        /// Runs first among the prefixes; for a tool it sets the result to false and returns false,
        /// so the original placement code does not run.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool TryPlacePrefix(Player __instance, Piece piece, ref bool __result)
        {
            if (piece == null || !IsTool(piece.gameObject))
            {
                return true; // a real build piece goes through vanilla
            }

            __result = false;
            int type = Tools.FindIndex(
                t => t != null && t.name == piece.gameObject.name);
            // Clicks from other players, after the plugin is destroyed, or while a swap is still
            // running are swallowed without effect.
            if (type < 0 || __instance != Player.m_localPlayer || _instance == null || _busy)
            {
                return false;
            }

            // The key is read at click time, and the coroutine receives it as a plain bool.
            _instance.StartCoroutine(Swap(__instance, type, _buildingKey.Value.IsPressed()));
            return false;
        }

        /// <summary>
        /// A coroutine so that large searches and builds can pause between frames. Its checks, in
        /// order, are hovered target, wood membership, unlock, station, then materials. Nothing is
        /// paid or removed until all of them pass.
        /// </summary>
        private static System.Collections.IEnumerator Swap(Player player, int type, bool building)
        {
            Piece target = player.GetHoveringPiece();
            if (target == null || !target.IsPlacedByPlayer())
            {
                yield break;
            }

            string wood = WoodShapes.Types[type];
            WoodShapes.Member member = WoodShapes.MemberOf(Utils.GetPrefabName(target.gameObject));
            string what = Localization.instance.Localize(target.m_name);
            if (member == null)
            {
                Say(player, "Wood Swap: " + what + " has no other wood types");
                yield break;
            }

            // With the key held, the same wood is not rejected here; its pieces are skipped later
            // and end up as "Nothing to change".
            if (member.Type == type && !building)
            {
                Say(player, what + " is " + wood + " already");
                yield break;
            }

            // Row[type] lists the shapes for that wood; empty means this shape has no version in
            // it.
            if (member.Row[type].Length == 0 && !building) // single click: no such piece in that wood
            {
                Say(player, "There is no " + wood + " version of " + what);
                yield break;
            }

            // Set just before the try, so every yield break below passes through the finally that
            // clears it.
            _busy = true;
            try
            {
                List<Piece> pieces = new List<Piece> { target };
                if (building)
                {
                    List<Piece> found = new List<Piece>();
                    int steps = 0;
                    // The loop body only counts steps and pauses every 150; the pieces themselves
                    // are collected in found.
                    foreach (Piece ignored in Buildings.Connected(target, found, MostVisited))
                    {
                        if (++steps % 150 == 0)
                        {
                            yield return null; // spread a big search over frames
                        }
                    }

                    // Only the wood being swapped from.
                    pieces = found.Where(p => p != null
                        && WoodShapes.MemberOf(Utils.GetPrefabName(p.gameObject))?.Type == member.Type)
                        .Take(_maxPieces.Value).ToList();
                }

                // Each piece that may be replaced is matched to its shape in the new wood.
                List<Job> jobs = new List<Job>();
                int none = 0;
                int blocked = 0;
                foreach (Piece old in pieces)
                {
                    string prefab = Utils.GetPrefabName(old.gameObject);
                    WoodShapes.Member oldMember = WoodShapes.MemberOf(prefab);
                    // This skips pieces outside WoodShapes and pieces already in the target wood;
                    // the clicked piece itself is included.
                    if (oldMember == null || oldMember.Type == type)
                    {
                        continue;
                    }
                    if (!CanReplace(old))
                    {
                        blocked++;
                        continue;
                    }

                    // FitFor runs only when the target wood has shapes; its messages go to the
                    // info log.
                    WoodShapes.Fit fit = oldMember.Row[type].Length != 0
                        ? WoodShapes.FitFor(prefab, oldMember, type, msg => _log?.LogInfo(msg))
                        : null;
                    if (fit == null)
                    {
                        none++; // no fitting shape in that wood
                    }
                    else
                    {
                        jobs.Add(new Job { Old = old, Fit = fit });
                    }
                }

                if (jobs.Count == 0)
                {
                    // When any piece was blocked, the access message wins, even if other pieces
                    // simply had no fit.
                    Say(player, blocked > 0 ? "You have no access to change this here" : "Nothing to change to " + wood);
                    yield break;
                }

                // --- Pay for the new pieces ---
                // Each distinct new piece must be known and have its crafting station nearby.
                List<Piece> unique = jobs.Select(j => j.Fit.Piece).Distinct().ToList();
                // Unlock checks are skipped entirely with no placement cost or with the
                // all-pieces-unlocked global key.
                Piece lacking = NoPlacementCost(player) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked)
                    ? null : unique.FirstOrDefault(p => !player.HaveRequirements(p, Player.RequirementMode.IsKnown));
                if (lacking != null)
                {
                    Say(player, "You have not unlocked " + Localization.instance.Localize(lacking.m_name) + " yet");
                    yield break;
                }

                if (!NoPlacementCost(player) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                {
                    // Picks the first station that some new piece needs and that is not in build
                    // range.
                    CraftingStation station = unique.Select(p => p.m_craftingStation)
                        .FirstOrDefault(s => s != null && CraftingStation.HaveBuildStationInRange(s.m_name, player.transform.position) == null);
                    if (station != null)
                    {
                        Say(player, "Needs a " + Localization.instance.Localize(station.m_name) + " nearby");
                        yield break;
                    }
                }

                // What the whole job needs, item by item.
                Dictionary<string, int> needs = new Dictionary<string, int>();
                foreach (Job job in jobs)
                {
                    Piece piece = job.Fit.Piece;
                    // A piece whose free-build global key is set adds nothing to the bill.
                    if (NoPlacementCost(player) || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                    {
                        continue;
                    }
                    foreach (Piece.Requirement requirement in piece.m_resources)
                    {
                        if (requirement?.m_resItem == null || requirement.m_amount <= 0)
                        {
                            continue;
                        }
                        string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                        needs.TryGetValue(name, out int needed);
                        // Amounts are summed per item name across all jobs: three jobs each
                        // needing 2 of one item need 6.
                        needs[name] = needed + requirement.m_amount;
                    }
                }

                // Each shortfall reads like "Name 4/6", meaning 4 available and 6 needed.
                List<string> missing = needs.Where(c => Available(player, c.Key) < c.Value)
                    .Select(c => Localization.instance.Localize(c.Key) + " " + Available(player, c.Key) + "/" + c.Value).ToList();
                if (missing.Count > 0)
                {
                    Say(player, "Not enough for " + jobs.Count + " piece(s): " + string.Join(", ", missing));
                    yield break;
                }

                // Payment happens only after every check has passed, so a refused swap takes
                // nothing.
                foreach (KeyValuePair<string, int> cost in needs)
                {
                    Pay(player, cost.Key, cost.Value);
                }

                // --- Swap them: the old piece is removed and the new one placed where it stood ---
                int swapped = 0;
                foreach (Job job in jobs)
                {
                    Piece old = job.Old;
                    // The old piece can be destroyed while the coroutine waits between frames, and
                    // such jobs are skipped.
                    if (old == null)
                    {
                        continue;
                    }

                    Quaternion turn = old.transform.rotation;
                    // With Move = (0, 0, 0.5) and the old piece turned 90° about Y, the new pivot
                    // lies 0.5 m along world X from the old one.
                    Vector3 at = old.transform.position + turn * job.Fit.Move; // the old pivot expressed on the new piece
                    old.GetComponent<WearNTear>().Remove(false);               // the old piece drops its materials
                    // The fourth argument is true only for the first piece placed in this swap.
                    player.PlacePiece(job.Fit.Piece, at, turn * job.Fit.Turn, swapped == 0, false);
                    if (++swapped % 40 == 0)
                    {
                        yield return null; // spread a big build over frames
                    }
                }

                // Stamina and tool durability are charged once per swap, not once per piece.
                player.UseStamina((float)BuildStamina.Invoke(player, null));
                if (RightItem.Invoke(player, null) is ItemDrop.ItemData tool && tool.m_shared.m_useDurability)
                {
                    // The drain is scaled by the game's global durability rate.
                    tool.m_durability -= tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                }

                // The message counts only pieces actually placed, so jobs whose old piece vanished
                // are left out.
                string message = swapped == 1 ? what + " is " + wood + " now" : swapped + " pieces are " + wood + " now";
                List<string> extra = new List<string>();
                if (none > 0)
                {
                    extra.Add(none + " have no " + wood + " version");
                }
                if (blocked > 0)
                {
                    extra.Add(blocked + " skipped: no access");
                }
                if (extra.Count > 0)
                {
                    message += " (" + string.Join(", ", extra) + ")";
                }
                player.Message(MessageHud.MessageType.TopLeft, message);
            }
            finally
            {
                // Clears the flag even when the swap ends early.
                _busy = false;
            }
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }

        // === The connected building (key held) ==================================================================

        /// <summary>A placed piece that can be removed, stands outside a no-build location and lies where the
        /// player has ward access.</summary>
        private static bool CanReplace(Piece piece)
        {
            // Checks both the m_canBeRemoved field and the CanBeRemoved() method, plus the
            // player-placed flag.
            if (piece == null || !piece.m_canBeRemoved || !piece.CanBeRemoved() || !piece.IsPlacedByPlayer())
            {
                return false;
            }
            WearNTear wnt = piece.GetComponent<WearNTear>();
            // A WearNTear is required because Swap removes the old piece through it.
            if (wnt == null || piece.GetComponent<ZNetView>() == null)
            {
                return false;
            }

            Vector3 at = piece.transform.position;
            if (Location.IsInsideNoBuildLocation(at))
            {
                return false;
            }
            return PrivateArea.CheckAccess(at, 0f, true, false);
        }

        // === Chest-backed materials =============================================================================

        private static IEnumerable<Inventory> ChestInventories(Player player)
        {
            // Lazily yields chests sorted nearest first; since the order is by distance, the first
            // chest beyond range ends the whole walk.
            Vector3 origin = player.transform.position;
            float maxSqr = _chestRange.Value * _chestRange.Value;
            // Drops destroyed chests, which compare equal to null in Unity.
            Containers.RemoveWhere(c => c == null);
            foreach (Container chest in Containers.OrderBy(c => (c.transform.position - origin).sqrMagnitude))
            {
                if ((chest.transform.position - origin).sqrMagnitude > maxSqr)
                {
                    break;
                }
                if (!chest.isActiveAndEnabled || chest.GetInventory() == null)
                {
                    continue;
                }
                Piece piece = chest.GetComponentInParent<Piece>();
                // Only player-placed chests count; wagon and ship storage are excluded.
                if (piece == null || !piece.IsPlacedByPlayer() || chest.m_wagon != null
                    || chest.GetComponentInParent<Ship>() != null) // the boat's storage, not a stock to build from
                {
                    continue;
                }
                // A chest must be owned by this client, not open, and accessible to the player's
                // ID through the private CheckAccess.
                if (!chest.IsOwner() || chest.IsInUse()
                    || !(bool)CheckAccessMethod.Invoke(chest, new object[] { player.GetPlayerID() }))
                {
                    continue;
                }
                yield return chest.GetInventory();
            }
        }

        private static int Available(Player player, string name)
        {
            // Chests are searched again on each call, so the count reflects their current
            // contents.
            return player.GetInventory().CountItems(name) + ChestInventories(player).Sum(inv => inv.CountItems(name));
        }

        /// <summary>
        /// Takes from the player's inventory first, then from chests nearest first: needing 10 with
        /// 4 in the inventory takes those 4, then 6 from the chests.
        /// </summary>
        private static void Pay(Player player, string name, int amount)
        {
            int fromYou = Mathf.Min(amount, player.GetInventory().CountItems(name));
            if (fromYou > 0)
            {
                player.GetInventory().RemoveItem(name, fromYou);
            }
            int left = amount - fromYou;
            foreach (Inventory inv in ChestInventories(player))
            {
                // Stops once the amount is covered, so farther chests are not touched.
                if (left <= 0)
                {
                    break;
                }
                int take = Mathf.Min(left, inv.CountItems(name));
                if (take > 0)
                {
                    inv.RemoveItem(name, take);
                    left -= take;
                }
            }
        }
    }
}

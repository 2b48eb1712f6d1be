/*
 * Adds a free hammer piece that, instead of being placed, collects the building connected to the
 * piece the player aims at and opens a materials window for it. Each frame Update calls Sync until
 * an ObjectDB, a ZNetScene and a local player all exist. Sync then copies the hammer's repair
 * piece into a hidden holder, adds the copy to the hammer table and to the player's known recipes,
 * and rebuilds the player's piece lists. The TryPlacePiece prefix catches this piece and starts
 * Count as a coroutine on the plugin instance, and _busy keeps a second walk from starting while
 * one runs. OnDestroy takes the piece out of the hammer again and clears the static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrabeDex;
using HarmonyLib;
using UnityEngine;

namespace BuildMaterials
{
    // The cost of a whole building, not one piece: clicked with its hammer tool, the
    // building is walked from the piece and every cost is totalled. The connected pieces
    // come from DrabeDex.Buildings.
    public class Plugin : SolveRa.FentetorModule
    {
        public const string Guid = "fentetor.valheim.buildmaterials";
        public const string Name = "Fentetor's Build Materials";
        public const string Version = "1.0.0";

        /// <summary>
        /// Sync adds the tool's piece name to this private set, then Refresh rebuilds the lists
        /// from it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        private static readonly AccessTools.FieldRef<BuildUi, List<Piece>> MenuScratch =
            AccessTools.FieldRefAccess<BuildUi, List<Piece>>("m_tempPieces");
        /// <summary>
        /// This and UpdateAvailable are private Player methods called through reflection in Refresh
        /// after the hammer's pieces change.
        /// </summary>
        private static readonly MethodInfo UpdateKnown =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        private static readonly MethodInfo UpdateAvailable =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        // The tool's internal piece name.
        private const string ToolName = "piece_buildmaterials_tool";

        private static ConfigEntry<float> _chestRange;
        private static ManualLogSource _log;
        private static Plugin _instance;
        private static GameObject _tool;
        private static GameObject _holder;
        /// <summary>
        /// Sync compares the ObjectDB to this by reference, so any new ObjectDB instance leads to a
        /// new sync.
        /// </summary>
        private static ObjectDB _syncedDb = null;
        /// <summary>
        /// True while Count walks a building; the placement prefix starts no walk while it is set.
        /// </summary>
        private static bool _busy;
        private static bool _failed;

        private void Awake()
        {
            _instance = this;
            _log = Logger;
            // Default 50 m, clamped to 0–100; 0 leaves only the inventory.
            _chestRange = Config.Bind("Build Materials", "Chest range (m)", 50f, new ConfigDescription(
                "Chests up to this far away count for Have (with your inventory): player-built ones you may open. 0: only your inventory.",
                new AcceptableValueRange<float>(0f, 100f)));
            MaterialsList.ChestRange = _chestRange.Value;
            // Changes made while the game runs are passed on at once, not only at start.
            _chestRange.SettingChanged += (_, __) => MaterialsList.ChestRange = _chestRange.Value;
            _syncedDb = null;

            PatchModule(typeof(Plugin));
            Windows.Patch(ModuleHarmony);
            Windows.Use(gameObject);
        }

        // The tool is added to the hammer's pieces once per ObjectDB, as soon as a local
        // player and the scene exist; after an error it is not tried again.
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
                _log.LogError("Adding the Build Materials tool to the hammer failed: " + ex);
            }
        }

        private void OnDestroy()
        {
            Windows.Close();
            Windows.Release(gameObject);
            // Removing by name also catches copies added by any earlier Sync; the null check skips
            // destroyed entries.
            PieceTable hammer = HammerTable();
            hammer?.m_pieces.RemoveAll(p => p != null && p.name == ToolName);
            // Rebuilds the local player's lists so the removed piece no longer shows.
            Refresh(Player.m_localPlayer);
            if (_holder != null)
            {
                Destroy(_holder);
            }
            _tool = null;
            _syncedDb = null;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private static PieceTable HammerTable()
        {
            // Returns null at the first missing link: no ObjectDB, no Hammer prefab, no ItemDrop,
            // or no shared item data.
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            ItemDrop item = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData?.m_shared?.m_buildPieces : null;
        }

        private static void Sync()
        {
            Player local = Player.m_localPlayer;
            // The identity check against _syncedDb makes the rest run once per ObjectDB instance.
            if (ObjectDB.instance == null || ObjectDB.instance == _syncedDb || ZNetScene.instance == null || local == null)
            {
                return;
            }
            PieceTable hammer = HammerTable();
            if (hammer == null)
            {
                return;
            }

            // Recorded before MakeTool, so a hammer without a repair piece is not retried every
            // frame for the same ObjectDB.
            _syncedDb = ObjectDB.instance;
            // Removes the tool first so that, if this hammer table already holds it, the Add below
            // does not list it twice.
            hammer.m_pieces.RemoveAll(p => p != null && p.name == ToolName);
            if (!MakeTool(hammer))
            {
                return;
            }
            hammer.m_pieces.Add(_tool);
            KnownRecipes(local).Add(_tool.GetComponent<Piece>().m_name);
            Refresh(local);
        }

        private static void Refresh(Player player)
        {
            if (player == null)
            {
                return;
            }
            UpdateKnown.Invoke(player, null);
            UpdateAvailable.Invoke(player, null);
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (ui != null)
            {
                // Clears the build UI's cached piece list after the player's pieces were rebuilt.
                MenuScratch(ui).Clear();
            }
        }

        // Copies the hammer's repair tool into this mod's tool: it neither repairs nor
        // removes, costs nothing and needs no station.
        private static bool MakeTool(PieceTable table)
        {
            // The copy lives under the persistent holder, so it is made once and reused for every
            // later ObjectDB.
            if (_tool != null)
            {
                return true;
            }
            GameObject repair = table.m_pieces.FirstOrDefault(p => p != null &&
                p.GetComponent<Piece>() != null && p.GetComponent<Piece>().m_repairPiece);
            if (repair == null)
            {
                _log?.LogError("The hammer's repair tool was not found, no Build Materials tool.");
                return false;
            }
            if (_holder == null)
            {
                // The holder is inactive, which leaves the copied prefab inactive too, and it
                // survives scene loads.
                _holder = new GameObject("TelvoRo_BuildMaterials");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            _tool = UnityEngine.Object.Instantiate(repair, _holder.transform, false);
            _tool.name = ToolName;
            Piece piece = _tool.GetComponent<Piece>();
            piece.m_repairPiece = false;
            piece.m_removePiece = false;
            piece.m_name = "Build Materials";
            piece.m_description = "Click a building piece: every material the whole building connected to it costs, what you have (inventory and nearby chests) and what is missing.";
            piece.m_category = Piece.PieceCategory.BuildingWorkbench;
            // An empty requirement list and no crafting station make the piece free to select.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_craftingStation = null;
            Sprite chestIcon = ZNetScene.instance.GetPrefab("piece_chest_wood")?.GetComponent<Piece>()?.m_icon;
            IconSheet icons = new IconSheet(typeof(Plugin).Assembly, "WoodSwap.CreativeIcons", w => _log?.LogWarning(w));
            // Uses the embedded icon when the sheet has it, otherwise the wooden chest's icon;
            // both can be missing.
            piece.m_icon = icons.For("buildmaterials") ?? chestIcon;
            return true;
        }

        /// <summary>
        /// Runs first, so it decides before other prefixes on this method.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool TryPlacePrefix(Player __instance, Piece piece, ref bool __result)
        {
            if (piece == null || piece.gameObject.name != ToolName)
            {
                return true;
            }
            // Returning false skips the game's method, so nothing is placed, and false is what the
            // caller receives.
            __result = false;
            // Only the local player starts a count, and only while the plugin exists, no count
            // runs and the window is closed.
            if (__instance == Player.m_localPlayer && _instance != null && !_busy && !Windows.IsOpen)
            {
                _instance.StartCoroutine(Count(__instance));
            }
            return false;
        }

        // Walks the connected building, waiting a frame every 150 pieces, then shows the
        // list of materials.
        private static IEnumerator Count(Player player)
        {
            Piece start = player.GetHoveringPiece();
            // A missing piece or one not built by a player only shows a message; _busy is not set.
            if (start == null || !start.IsPlacedByPlayer())
            {
                player.Message(MessageHud.MessageType.Center, "Aim at a piece of the building");
                yield break;
            }
            _busy = true;
            try
            {
                List<Piece> found = new List<Piece>();
                int steps = 0;
                // The loop only paces the walk; the pieces themselves are gathered in found.
                foreach (Piece _ in Buildings.Connected(start, found, 20000))
                {
                    // Waits a frame at every 150th piece: 450 pieces pause after pieces 150, 300
                    // and 450.
                    if (++steps % 150 == 0)
                    {
                        yield return null;
                    }
                }
                // Drops entries that are null or were destroyed during the waited frames, then
                // keeps prefab names.
                List<string> names = found.Where(p => p != null).Select(p => Utils.GetPrefabName(p.gameObject)).ToList();
                string what = Localization.instance.Localize(start.m_name);
                // One piece gives "1 piece: <name>"; more give a count followed by "pieces,
                // connected to the <name> you clicked".
                MaterialsList.Show(names.Count == 1 ? "1 piece: " + what :
                    MaterialsList.Number(names.Count) + " pieces, connected to the " + what + " you clicked", names);
            }
            finally
            {
                // Clears the flag whether the walk finishes or throws.
                _busy = false;
            }
        }
    }
}

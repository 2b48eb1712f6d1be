/*
 * Adds a Schematics tool to the hammer and turns its clicks into opening a schematic library or
 * building a chosen schematic in one go. Update calls Sync, which copies the hammer's repair piece
 * into an inactive tool prefab and adds it once for each ObjectDB instance. It stays out when
 * another module's own Schematics tool is active. A Harmony prefix on Player.TryPlacePiece catches
 * clicks with the tool, and the Host built in Awake feeds SchematicPlacer. The placer calls Check
 * before building and Done after. Check runs locks, stations, zones and wards first and calls Pay
 * last.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrabeDex;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Schematics
{
    // Builds saved schematics with the hammer: a ghost follows the aim and, once the player
    // clicks, the whole schematic is built, every material paid from the inventory and the
    // chests around.
    public class Plugin : SolveRa.FentetorModule
    {
        /// <summary>
        /// Reads the player's private set of known recipe names. Sync adds the tool to it, and
        /// Check tests pieces against it.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        /// <summary>
        /// The build menu's private scratch piece list, which Refresh empties after the piece lists
        /// change.
        /// </summary>
        static readonly AccessTools.FieldRef<BuildUi, List<Piece>> MenuScratch =
            AccessTools.FieldRefAccess<BuildUi, List<Piece>>("m_tempPieces");

        /// <summary>
        /// Both methods are invoked by reflection in Refresh: known recipes first, then available
        /// pieces.
        /// </summary>
        static readonly MethodInfo UpdateKnown =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        static readonly MethodInfo UpdateAvailable =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        // The tool's prefab name in the hammer's piece table; it is added at the end.
        const string ToolName = "piece_schematics_tool";

        /// <summary>
        /// ObjectDB instance last synced. Sync returns at once while it is unchanged, so the tool
        /// is added once per instance, and a different instance triggers a new sync.
        /// </summary>
        static ObjectDB _syncedDb;
        /// <summary>
        /// Set once Sync throws, after which Update never calls Sync again.
        /// </summary>
        static bool _failed;
        /// <summary>
        /// The tool copy, kept under _holder and reused by MakeTool across syncs.
        /// </summary>
        static GameObject _tool;
        static GameObject _holder;

        public const string Guid = "fentetor.valheim.schematics";
        public const string Name = "Fentetor's Schematics";
        public const string Version = "1.0.0";

        static ManualLogSource _log;
        static Plugin _instance;

        // Place in the field: the building follows the aim and one click builds all of it,
        // paid like by hand.
        static ConfigEntry<bool> _place;
        static ConfigEntry<KeyboardShortcut> _libraryKey;
        static ConfigEntry<KeyboardShortcut> _freeKey;

        /// <summary>
        /// Connects SchematicPlacer to this module's settings, selection test and the Check and
        /// Done callbacks.
        /// </summary>
        static SchematicPlacer.Host _host;

        void Awake()
        {
            _instance = this;
            _log = Logger;
            SchematicLibrary.Log = Logger;
            // Cleared so the first Update syncs even if the static still holds an earlier
            // ObjectDB.
            _syncedDb = null;
            _place = Config.Bind("General", "Place schematics", false,
                "The list gets a Place button: the building follows your aim as a ghost (it snaps onto the buildings around it) and a click builds all of it at once, paying every material from your inventory and the nearby chests. As by hand: only pieces you have unlocked, the crafting stations they need within range of where you stand, and not in someone else's ward. A piece already standing in the same place is left out and not paid.");
            _libraryKey = Config.Bind("General", "Library key",
                new KeyboardShortcut(KeyCode.LeftShift),
                "Hold this while clicking with the Schematics tool (a schematic chosen): the list opens again.");
            _freeKey = Config.Bind("General", "Free placement key",
                new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this while placing a schematic: it does not snap, and the scroll wheel moves it up and down instead of turning it.");
            // Turning placement off drops any schematic already chosen.
            _place.SettingChanged += (_, __) => { if (!_place.Value) SchematicPlacer.Drop(); };

            // Allowed limits the placer to times when placement is on and the tool is the selected
            // piece.
            _host = new SchematicPlacer.Host
            {
                Runner = this,
                Allowed = p => _place.Value && ToolSelected(p),
                FreeKey = () => _freeKey.Value,
                // A quarter metre per wheel step.
                HeightStep = () => 0.25f,
                GhostPieces = () => 1500,
                Reach = 50f,
                Check = Check,
                Done = Done,
            };

            PatchModule(typeof(Plugin));
            // Windows patches through this module's Harmony instance and is bound to its
            // GameObject, which OnDestroy releases.
            Windows.Patch(ModuleHarmony);
            Windows.Use(gameObject);
        }

        void Update()
        {
            if (_failed) return;
            // Runs every frame, but Sync exits early unless there is a new ObjectDB and a local
            // player.
            try { Sync(); }
            catch (Exception ex)
            {
                _failed = true;
                Logger.LogError("Adding the Schematics tool to the hammer failed: " + ex);
            }
        }

        // After animations and the game's own input, so the ghost stands still on screen.
        void LateUpdate()
        {
            SchematicPlacer.Tick();
        }

        void OnDestroy()
        {
            SchematicPlacer.Drop();
            Windows.Close();
            Windows.Release(gameObject);

            // The tool leaves the hammer table and the piece lists are rebuilt before _holder, and
            // with it the tool, is destroyed.
            var table = HammerTable();
            table?.m_pieces.RemoveAll(p => p != null && p.name == ToolName);
            Refresh(Player.m_localPlayer);
            if (_holder != null) Object.Destroy(_holder);
            _tool = null;
            _syncedDb = null;
            // Cleared only if it still points to this instance.
            if (_instance == this) _instance = null;
        }

        // ---------- the tool in the hammer ----------

        static PieceTable HammerTable()
        {
            // Any missing link in the chain gives null, and callers then skip their work.
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            var item = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            if (item == null) return null;
            return item.m_itemData?.m_shared?.m_buildPieces;
        }

        // One selector is enough: when Ultimate Builder is here (and switched on) its own
        // Schematics tool does the job, with the same library, and this one stays away.
        static bool UltimateBuilderHasIt()
        {
            // Finds the other module by its GUID and reads its static _active field, then its
            // Schematics.On config entry. A missing On entry counts as on.
            if (!Chainloader.PluginInfos.TryGetValue("fentetor.valheim.creativeworld", out PluginInfo info)
                || info.Instance == null) return false;
            Assembly asm = info.Instance.GetType().Assembly;
            bool? active = AccessTools.Field(info.Instance.GetType(), "_active")?.GetValue(null) as bool?;
            if (active != true) return false;
            var on = AccessTools.Field(asm.GetType("FentetorCreative.Schematics"), "On")?.GetValue(null)
                as ConfigEntry<bool>;
            return on == null || on.Value;
        }

        static void Sync()
        {
            Player local = Player.m_localPlayer;
            // Returns until the ObjectDB, ZNetScene and local player all exist, and while this
            // ObjectDB is already synced.
            if (ObjectDB.instance == null || ObjectDB.instance == _syncedDb
                || ZNetScene.instance == null || local == null) return;
            PieceTable table = HammerTable();
            if (table == null) return;
            // Marked synced before the tool is made, so a failing MakeTool is not retried for this
            // ObjectDB.
            _syncedDb = ObjectDB.instance;

            // Remove any leftover copy of ours first.
            table.m_pieces.RemoveAll(p => p != null && p.name == ToolName);

            // When the other tool is active, the table keeps no copy of ours, because it was
            // removed just above.
            if (!UltimateBuilderHasIt() && MakeTool(table))
            {
                table.m_pieces.Add(_tool);
                // Known from the start.
                KnownRecipes(local).Add(_tool.GetComponent<Piece>().m_name);
            }
            // Runs in both cases, so an addition or a removal shows in the menu.
            Refresh(local);
        }

        // Rebuild the player's known and available piece lists, then empty the build menu's
        // scratch list.
        static void Refresh(Player player)
        {
            if (player == null) return;
            UpdateKnown.Invoke(player, null);
            UpdateAvailable.Invoke(player, null);
            var buildUi = Hud.instance?.m_buildUi;
            if (buildUi != null) MenuScratch(buildUi).Clear();
        }

        // The repair piece's prefab, lent its look and turned into the schematics tool.
        static bool MakeTool(PieceTable table)
        {
            // Made only once; later syncs add the same copy.
            if (_tool != null) return true;
            // The first hammer piece flagged as a repair piece lends its prefab.
            GameObject source = table.m_pieces.FirstOrDefault(p =>
                p != null && p.GetComponent<Piece>() != null && p.GetComponent<Piece>().m_repairPiece);
            if (source == null)
            {
                _log?.LogError("The hammer's repair tool was not found, no Schematics tool.");
                return false;
            }

            if (_holder == null)
            {
                _holder = new GameObject("TelvoRo_Schematics");
                _holder.SetActive(false);       // the copy stays inactive
                Object.DontDestroyOnLoad(_holder);
            }

            // Instantiated under the inactive holder with worldPositionStays false.
            _tool = Object.Instantiate(source, _holder.transform, false);
            _tool.name = ToolName;
            var piece = _tool.GetComponent<Piece>();
            // Both flags are cleared so the copy is not marked as a repair or remove piece; clicks
            // with it are caught by name in TryPlacePrefix.
            piece.m_repairPiece = false;
            piece.m_removePiece = false;
            piece.m_name = "Schematics";
            piece.m_description = "Click: your saved schematics (made with Ultimate Builder), with their pictures. Materials shows what one costs, what you have (inventory and nearby chests) and what is missing. With Place schematics on (F1), Place puts one where you aim and a click builds it, paid from your inventory and the chests nearby.";
            piece.m_category = Piece.PieceCategory.BuildingWorkbench;
            // No resources and no station, so selecting the tool costs nothing and needs nothing
            // nearby.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_craftingStation = null;
            // Fallback icon, taken from the cartography table's piece if it exists.
            Sprite plans = ZNetScene.instance.GetPrefab("piece_cartographytable")?.GetComponent<Piece>()?.m_icon;

            var icons = new IconSheet(typeof(Plugin).Assembly, "WoodSwap.CreativeIcons",
                w => _log?.LogWarning(w));
            // The icon from the embedded sheet wins; without it the fallback is used, which can
            // itself be null.
            piece.m_icon = icons.For("schematics") ?? plans;
            return true;
        }

        // ---------- the click ----------

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static bool TryPlacePrefix(Player __instance, Piece piece, ref bool __result)
        {
            // Any other piece goes on to the game's own placement.
            if (piece == null || piece.gameObject.name != ToolName) return true;
            __result = false;            // the tool never places a piece

            bool mine = ReferenceEquals(__instance, Player.m_localPlayer);
            // Clicks from other players, with a window open, or during a paste are swallowed
            // without any action.
            if (!mine || Windows.IsOpen || SchematicPlacer.Pasting) return false;

            // A schematic chosen and placement on: the click puts it in the field.
            if (_place.Value && SchematicPlacer.Chosen && !_libraryKey.Value.IsPressed())
                SchematicPlacer.Paste(__instance);
            else
                OpenLibrary(); // the library key opens the list instead
            return false;
        }

        static bool ToolSelected(Player player)
        {
            Piece selected = SchematicPlacer.Selected(player);
            return selected != null && selected.gameObject.name == ToolName;
        }

        // ---------- library and pasting ----------

        static void OpenLibrary()
        {
            // With placement off, rows get only a Materials button, and the Materials view returns
            // to this list.
            if (!_place.Value)
            {
                SchematicLibrary.Open(
                    "Materials: what a schematic costs, what you have (inventory and nearby chests) and what is missing.",
                    null,
                    (row, s, width) => Windows.Button(row, "Materials", 124f, 70f, 116f, 38f,
                        () => SchematicLibrary.ShowMaterials(s, OpenLibrary)));
                return;
            }

            SchematicLibrary.Open(
                $"Place: follows your aim; wheel turns it, {_freeKey.Value} + wheel: up/down; click builds it (paid). {_libraryKey.Value} + click: this list.",
                null,
                (row, s, width) =>
                {
                    // Place and Materials sit side by side in each row; Place hands the schematic
                    // to Choose.
                    Windows.Button(row, "Place", 124f, 70f, 116f, 38f, () => Choose(s));
                    Windows.Button(row, "Materials", 248f, 70f, 116f, 38f,
                        () => SchematicLibrary.ShowMaterials(s, OpenLibrary));
                });
        }

        // The schematic goes into the placer (SchematicPlacer): the building follows the aim
        // and a click builds the whole of it at once.
        static void Choose(SchematicLibrary.Schematic s)
        {
            // The full schematic is fetched first. If it is null or the module is unloaded,
            // nothing happens and the window stays open.
            SchematicLibrary.Schematic full = SchematicLibrary.Full(s);
            if (full == null || _instance == null) return;
            Windows.Close();
            // The window is already closed when an empty schematic is reported.
            if (full.Pieces.Count == 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "That schematic has no pieces");
                return;
            }

            SchematicPlacer.Choose(_host, full.Name, full.File, full.Pieces, full.Size, full.Ground);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"{full.Name}: the scroll wheel turns it, a click builds it");
        }

        // ---------- building the pieces ----------

        static string Local(string name) => Localization.instance != null ? Localization.instance.Localize(name) : name;
        /// <summary>
        /// Names at most four, for example six names give "a, b, c, d and 2 more".
        /// </summary>
        static string List(List<string> names) =>
            string.Join(", ", names.Take(4)) + (names.Count > 4 ? $" and {names.Count - 4} more" : "");

        /// <summary>
        /// Returns false so callers can refuse and return in one statement.
        /// </summary>
        static bool Refuse(Player player, string why)
        {
            player.Message(MessageHud.MessageType.Center, why);
            return false;
        }

        // Everything that stops the build at once, first match named: piece locks, the
        // crafting stations they need near this spot, ward and no-build zone (they count
        // per piece). True: go ahead.
        static bool Check(Player player, SchematicPlacer.Plan plan)
        {
            // An empty plan is told apart by AlreadyThere: every piece was skipped as already
            // standing, or none could be resolved.
            if (plan.Items.Count == 0)
                return Refuse(player, plan.AlreadyThere > 0 ? "All of it stands there already"
                    : "None of its pieces exist in this game (mods missing?)");

            // No placement cost: no locks, stations or payment; ward and no-build zone still count.
            bool free = SchematicPlacer.NoPlacementCost(player);

            HashSet<string> known = KnownRecipes(player);
            // A piece is locked if disabled, if its name is not among the known recipes, or if it
            // needs a DLC that is not installed. Results are localized and deduplicated.
            List<string> locked = plan.Items.Select(i => i.Piece).Distinct()
                .Where(p => !p.m_enabled || !known.Contains(p.m_name)
                    || (p.m_dlc.Length > 0 && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(p.m_dlc))))
                .Select(p => Local(p.m_name)).Distinct().ToList();
            if (!free && locked.Count > 0) return Refuse(player, "Not unlocked yet: " + List(locked));

            // The no-workbench world setting drops the station demand.
            if (!free && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            {
                Vector3 spot = player.transform.position;
                // HaveBuildStationInRange returning null means no station of that name is in
                // range.
                List<string> stations = plan.Items.Where(i => i.Piece.m_craftingStation != null)
                    .Select(i => i.Piece.m_craftingStation.m_name).Distinct()
                    .Where(name => CraftingStation.HaveBuildStationInRange(name, spot) == null)
                    .Select(Local).ToList();
                if (stations.Count > 0) return Refuse(player, "Needs nearby: " + List(stations));
            }

            // One piece in a no-build location or a ward it may not build in refuses the whole
            // plan.
            if (plan.Items.Any(i => Location.IsInsideNoBuildLocation(i.Pos))) return Refuse(player, "$msg_nobuildzone");
            if (plan.Items.Any(i => !PrivateArea.CheckAccess(i.Pos, 0f, true, false))) return Refuse(player, "$msg_privatezone");

            // Payment comes last, so nothing is taken unless every other check passed; free
            // placement skips it.
            return free || Pay(player, plan);
        }

        // Every material from the inventory first, then from the chests around. All checked
        // before anything is taken, so a missing item costs nothing. An empty list means:
        // no piece costs anything.
        static bool Pay(Player player, SchematicPlacer.Plan plan)
        {
            // Materials summed over all pieces; a piece whose free-build key is set costs nothing.
            var cost = new Dictionary<string, int>();
            // Costs are summed per item name; for example, two pieces needing 2 of one item give a
            // cost of 4.
            foreach (SchematicPlacer.Item item in plan.Items)
            {
                // A piece is skipped when the global key returned by FreeBuildKey is set.
                if (ZoneSystem.instance.GetGlobalKey(item.Piece.FreeBuildKey())) continue;
                if (item.Piece.m_resources == null) continue;
                foreach (Piece.Requirement r in item.Piece.m_resources)
                {
                    // Null entries and amounts of zero or less are ignored.
                    if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    cost.TryGetValue(name, out int have);
                    cost[name] = have + r.m_amount;
                }
            }
            // Nothing to pay, for example when every piece is free.
            if (cost.Count == 0) return true;

            Inventory inventory = player.GetInventory();
            // Chests in use are left out, both for counting and for taking.
            List<Container> chests = MaterialsList.Chests(player).Where(c => !c.IsInUse()).ToList();
            var missing = new List<string>();

            foreach (KeyValuePair<string, int> pair in cost)
            {
                int held = inventory.CountItems(pair.Key) + chests.Sum(c => c.GetInventory().CountItems(pair.Key));
                // For example, needing 10 and holding 7 adds "3" followed by the localized name.
                if (held < pair.Value) missing.Add(MaterialsList.Number(pair.Value - held) + " " + Local(pair.Key));
            }
            // Refuses before anything is removed, so a shortfall takes nothing.
            if (missing.Count > 0) return Refuse(player, "Missing " + List(missing) + " (Materials in the list shows all)");

            foreach (KeyValuePair<string, int> pair in cost)
            {
                int need = pair.Value;
                // The inventory is emptied of this material first, then chests are drained in list
                // order.
                int take = Mathf.Min(need, inventory.CountItems(pair.Key));
                if (take > 0)
                {
                    inventory.RemoveItem(pair.Key, take);
                    need -= take;
                }
                foreach (Container chest in chests)
                {
                    if (need <= 0) break;
                    int inChest = chest.GetInventory().CountItems(pair.Key);
                    if (inChest <= 0) continue;
                    var netView = chest.GetComponent<ZNetView>();
                    // Ownership of the chest's network object is claimed before removing items, so
                    // the change is made as owner.
                    if (netView != null && netView.IsValid() && !netView.IsOwner()) netView.ClaimOwnership();
                    int taken = Mathf.Min(need, inChest);
                    chest.GetInventory().RemoveItem(pair.Key, taken);
                    need -= taken;
                }
            }
            // Logs the summed cost under raw item names.
            _log?.LogInfo("Schematic " + plan.Name + ": paid " + string.Join(", ", cost.Select(c => c.Value + " " + c.Key)));
            return true;
        }

        // The placement ended: report what was built.
        static void Done(Player player, SchematicPlacer.Plan plan, List<Piece> made)
        {
            // Counts the pieces actually made, which can be fewer than the plan.
            string say = $"Built {plan.Name}: {MaterialsList.Number(made.Count)} pieces";
            var notes = new List<string>();
            if (plan.AlreadyThere > 0) notes.Add(MaterialsList.Number(plan.AlreadyThere) + " already there");
            // An empty missing text is left out, so only non-empty notes are added in brackets.
            string missing = SchematicPlacer.MissingText(plan);
            if (missing.Length > 0) notes.Add(missing);
            if (notes.Count > 0) say += " (" + string.Join("; ", notes) + ")";
            if (player != null) player.Message(MessageHud.MessageType.TopLeft, say);
        }
    }
}

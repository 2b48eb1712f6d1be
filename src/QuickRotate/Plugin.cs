/*
 * Lets the player turn the selected building piece by a set angle with one key while placing, and
 * keeps the game's Hide input from firing at the same moment. Update reads the key each frame,
 * checks CanTurn, and adds whole game rotation steps to the player's rotation counter. The Harmony
 * postfix on ZInput.GetButtonDown drops the Hide button while the key is held over a turnable
 * ghost, or whenever the hammer is in hand if that setting is on.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SolveRa;

namespace QuickRotate
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.quickrotate";
        public const string Name = "Fentetor's Quick Rotate";
        public const string Version = "1.0.0";

        /// <summary>
        /// Writable references into private Player fields: the rotation step counter, the degrees
        /// one step turns, and the placement ghost; Update adds to the counter through Turn.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> Turn =
            AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        private static readonly AccessTools.FieldRef<Player, float> TurnStep =
            AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        private static ConfigEntry<KeyCode> _key;
        private static ConfigEntry<int> _degrees;
        private static ConfigEntry<bool> _keepHammer;

        private void Awake()
        {
            _key = Config.Bind("General", "Rotate key", KeyCode.R,
                "While placing a building piece: this key turns it by the angle below, with Shift the other way. " +
                "With other tools than the hammer it turns a piece that can turn instead of putting the tool away.");
            // Only 45, 90 and 180 are accepted as values.
            _degrees = Config.Bind("General", "Rotate by (degrees)", 90, new ConfigDescription(
                "How far one press turns the piece.", new AcceptableValueList<int>(45, 90, 180)));
            _keepHammer = Config.Bind("General", "Hide key keeps the hammer out", true,
                "The game's Hide key (R) no longer puts the hammer away. Other tools and weapons still go away with it.");
            PatchModule(typeof(Plugin));
        }

        // Turns by the configured angle, counted in the game's own rotation steps.
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (!CanTurn(player) || !BepInEx.UnityInput.Current.GetKeyDown(_key.Value)) return;

            // Converts degrees into a whole number of game steps, at least one; the divisor is
            // held at 1 or more so a zero step size cannot divide by zero. With 90 degrees and
            // 22.5-degree steps this gives 4; with 45 and 90 it rounds 0.5 to 0, which is raised
            // to 1.
            int step = Mathf.Max(1, Mathf.RoundToInt(_degrees.Value / Mathf.Max(1f, TurnStep(player))));
            bool shift = BepInEx.UnityInput.Current.GetKey(KeyCode.LeftShift) || BepInEx.UnityInput.Current.GetKey(KeyCode.RightShift);
            // Shift subtracts the steps, turning the other way.
            Turn(player) += shift ? -step : step;
        }

        private static bool CanTurn(Player player)
        {
            // Only in placement mode, with the piece menu closed and no text field focused, so
            // typing the key in chat turns nothing.
            if (player == null || !player.InPlaceMode() || Hud.IsPieceSelectionVisible() || Typing()) return false;
            Piece selected = player.GetSelectedPiece();
            GameObject ghost = Ghost(player);
            // The selected piece must allow rotation and its ghost must be active in the scene.
            return selected != null && selected.m_canRotate && ghost != null && ghost.activeInHierarchy;
        }

        private static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput()) return true;
            return Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused;
        }

        // The game's Hide key does nothing while it turns a piece, nor while the hammer is held (if set).
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown)), HarmonyPostfix]
        private static void NoHideWhileTurning(string name, ref bool __result)
        {
            // The postfix runs after every GetButtonDown query; only a true result for the Hide
            // button is changed.
            if (!__result || name != "Hide") return;
            Player player = Player.m_localPlayer;
            // The rotate key is checked as held, so with the default R key the piece turns instead
            // of the tool also being put away.
            if ((_keepHammer.Value && HoldsHammer(player)) || (BepInEx.UnityInput.Current.GetKey(_key.Value) && CanTurn(player)))
                __result = false;
        }

        private static bool HoldsHammer(Player player)
        {
            ItemDrop.ItemData tool = player != null ? RightItem(player) : null;
            return tool?.m_dropPrefab != null && tool.m_dropPrefab.name == "Hammer";
        }
    }
}

using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace SnowToggle
{
    // Hides the snow WearNTear lays on rooftops (and on every building piece, if told so).
    // It runs after the game's own snow refresh of the piece.
    //
    // What counts as a roof: every object whose name contains "roof".
    public class Plugin : SolveRa.FentetorModule
    {
        public enum Pieces
        {
            Roofs,      // only roof pieces
            AllPieces,  // every building piece
        }

        static ConfigEntry<bool> _hide;
        static ConfigEntry<Pieces> _which;
        static ConfigEntry<KeyboardShortcut> _key;

        // Off while unloaded: the patches then leave the snow alone.
        static bool _running;

        private void Awake()
        {
            _hide = Config.Bind("General", "Hide snow", false,
                "Hides the snow on your roofs (or on every building piece, see below). Only the look: switched off, the snow is back exactly as it was. The toggle key switches it while you play.");
            _which = Config.Bind("General", "Pieces", Pieces.Roofs,
                "Roofs: only roof pieces (every piece with \"roof\" in its name). AllPieces: every building piece (floors, beams, walls too).");
            _key = Config.Bind("General", "Toggle key", KeyboardShortcut.Empty,
                "A key that switches \"Hide snow\" on and off while you play (empty: none, use F1).");

            // Switching the config shows it at once.
            _hide.SettingChanged += (_, __) => RefreshAll();
            _which.SettingChanged += (_, __) => RefreshAll();

            PatchModule(typeof(Plugin));
            // Set after patching and before the refresh, so the first refresh already hides the
            // snow.
            _running = true;
            RefreshAll();
        }

        private void OnDestroy()
        {
            // Cleared first, so the postfix stays out of the refresh below.
            _running = false;
            RefreshAll(); // the game's own refresh brings the snow back on the roofs
        }

        void Update()
        {
            Player player = Player.m_localPlayer;
            // An empty shortcut has no main key, so no toggle.
            if (player == null || _key.Value.MainKey == KeyCode.None || !_key.Value.IsDown()) return;
            // No toggling while typing in chat, the console, a text box or a menu.
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
                || TextInput.IsVisible() || Menu.IsVisible()) return;
            // Setting the value fires SettingChanged, which refreshes every piece.
            _hide.Value = !_hide.Value;
            player.Message(MessageHud.MessageType.TopLeft,
                (_which.Value == Pieces.Roofs ? "Roof snow " : "Building snow ") + (_hide.Value ? "hidden" : "shown"));
        }

        // After the game's own snow refresh of the piece: all three snow objects are
        // switched off.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSnowVisual))]
        [HarmonyPostfix]
        static void AfterSnow(WearNTear __instance)
        {
            if (!_running || !_hide.Value || __instance == null || __instance.m_snow == null
                || !Applies(__instance)) return;
            Off(__instance.m_snow);
            Off(__instance.m_snowWorn);
            Off(__instance.m_snowBroken);
        }

        static void Off(MeshRenderer snow)
        {
            // Only switched off when active, so an already hidden object is not touched.
            if (snow != null && snow.gameObject.activeSelf) snow.gameObject.SetActive(false);
        }

        static bool Applies(WearNTear piece)
        {
            return _which.Value == Pieces.AllPieces
                || piece.gameObject.name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static void RefreshAll()
        {
            try
            {
                // Every WearNTear with snow refreshes itself; a failing refresh is caught.
                foreach (WearNTear piece in WearNTear.GetAllInstances())
                {
                    // Pieces without a snow object are skipped; the game's refresh then runs the
                    // postfix.
                    if (piece != null && piece.m_snow != null) piece.UpdateSnowVisual();
                }
            }
            catch (Exception) { }
        }
    }
}

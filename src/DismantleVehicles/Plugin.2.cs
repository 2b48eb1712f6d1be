using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace DismantleVehicles
{
    public class Plugin : FentetorModule
    {
        private static ConfigEntry<bool> _ships;
        private static ConfigEntry<bool> _carts;
        private static ConfigEntry<bool> _siege;

        private void Awake()
        {
            _ships = Config.Bind("General", "Ships", true, "Rafts, karves and longships (also the Ashlands one) can be taken apart with the hammer.");
            _carts = Config.Bind("General", "Carts", true, "Carts can be taken apart with the hammer.");
            _siege = Config.Bind("General", "Siege engines", true, "The battering ram and the catapult can be taken apart with the hammer.");

            // A change in any option rescans every loaded piece so vehicles follow it at once.
            _ships.SettingChanged += delegate { ApplyAll(); };
            _carts.SettingChanged += delegate { ApplyAll(); };
            _siege.SettingChanged += delegate { ApplyAll(); };

            PatchModule(typeof(Plugin));
            ApplyAll();
        }

        private void OnDestroy()
        {
            // Put every vehicle back to the way the game built it.
            foreach (Piece removedPiece in Opened)
            {
                if (removedPiece != null)
                {
                    // Only pieces this mod opened are reset, so vehicles that could already be
                    // removed stay as they were.
                    removedPiece.m_canBeRemoved = false;
                }
            }
            Opened.Clear();
        }

        private enum Kind { None, Ship, Cart, Siege }

        // Everything we have changed, so restoring (or the mod going away) only ever touches those.
        private static readonly HashSet<Piece> Opened = new HashSet<Piece>();

        private static void ApplyAll()
        {
            foreach (Piece piece in FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                // Pieces already removable by the game are skipped, except those this mod opened,
                // which need re-checking when an option turns off.
                if (!piece.m_canBeRemoved || Opened.Contains(piece))
                {
                    Apply(piece);
                }
            }
        }

        // Every piece goes through Piece.Awake when it is loaded. Built ones get SetCreator
        // right after Awake.
        [HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
        [HarmonyPostfix]
        private static void Loaded(Piece __instance)
        {
            if (!__instance.m_canBeRemoved)
            {
                Apply(__instance);
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        [HarmonyPostfix]
        private static void Built(Piece __instance)
        {
            // The creator is set after Awake, so IsPlacedByPlayer is false in the Awake postfix
            // for a fresh build; this second check catches it.
            if (!__instance.m_canBeRemoved)
            {
                Apply(__instance);
            }
        }

        // Only vehicles placed by a player can be taken apart with the hammer.
        private static void Apply(Piece? piece)
        {
            if (piece == null)
            {
                return;
            }
            Kind kind = KindOf(piece);
            if (kind == Kind.None)
            {
                return;
            }
            // Pieces not placed by a player are never opened, whatever the options say.
            bool remove = piece.IsPlacedByPlayer() && kind switch
            {
                Kind.Cart  => _carts.Value,
                Kind.Ship  => _ships.Value,
                _          => _siege.Value,
            };
            if (remove && !piece.m_canBeRemoved)
            {
                piece.m_canBeRemoved = true;
                // Leftovers of pieces the game has destroyed since.
                Opened.RemoveWhere(p => p == null);
                Opened.Add(piece);
            }
            else if (!remove && Opened.Remove(piece))
            {
                piece.m_canBeRemoved = false;
            }
        }

        private static Kind KindOf(Piece piece)
        {
            // A ship is checked first; anything with a Vagon that is not a battering ram or
            // catapult counts as a cart.
            if (piece.GetComponentInChildren<global::Ship>() != null)
            {
                return Kind.Ship;
            }
            if (piece.GetComponentInChildren<global::Vagon>() == null)
            {
                return Kind.None;
            }
            string prefab = Utils.GetPrefabName(piece.gameObject);
            return prefab is "BatteringRam" or "Catapult" ? Kind.Siege : Kind.Cart;
        }

        // CanBeRemoved is what the hammer asks: no while the ship says it can't be removed
        // or the cart is attached.
        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        [HarmonyPostfix]
        private static void NotInUse(Piece __instance, ref bool __result)
        {
            // This only ever turns a yes into a no and only for pieces this mod opened.
            if (!__result || !Opened.Contains(__instance))
            {
                return;
            }
            global::Ship ship = __instance.GetComponentInChildren<global::Ship>();
            if (ship != null && !ship.CanBeRemoved())
            {
                __result = false;
            }
            global::Vagon vagon = __instance.GetComponentInChildren<global::Vagon>();
            if (vagon != null && vagon.IsAttached())
            {
                __result = false;
            }
        }
    }
}

using System.Collections.Generic;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace DismantleVehicles;

/// <summary>
/// The hammer can take apart the player's own vehicles: ships, carts, and the battering ram and the catapult.
/// Each kind is switched on or off in the config. A ship that can not be removed or a cart that is attached
/// still can not be taken apart.
/// </summary>
public class Plugin : FentetorModule
{
	private static ConfigEntry<bool> _ships;
	private static ConfigEntry<bool> _carts;
	private static ConfigEntry<bool> _siege;
	/// <summary>
	/// This holds only the pieces this module opened. Closing touches no piece that was removable
	/// by itself or made so by others.
	/// </summary>
	private static readonly HashSet<Piece> Opened = [];

	/// <summary>
	/// The config, the patches, and a first sweep of the pieces.
	/// </summary>
	private void Awake()
	{
		_ships = Config.Bind("General", "Ships", true,
			"Rafts, karves and longships (also the Ashlands one) can be taken apart with the hammer.");
		_carts = Config.Bind("General", "Carts", true, "Carts can be taken apart with the hammer.");
		_siege = Config.Bind("General", "Siege engines", true,
			"The battering ram and the catapult can be taken apart with the hammer.");
		_ships.SettingChanged += (_, _) => ApplyAll();
		_carts.SettingChanged += (_, _) => ApplyAll();
		_siege.SettingChanged += (_, _) => ApplyAll();
		PatchModule(typeof (Plugin));
		ApplyAll();
	}

	/// <summary>
	/// Turns the changes off again, so nothing is left reopened.
	/// </summary>
	private void OnDestroy()
	{
		foreach (Piece piece in Opened)
			if (piece != null) piece.m_canBeRemoved = false;
		Opened.Clear();
	}

	/// <summary>
	/// Sweeps every piece in the scene: called at start and when a config option changes.
	/// </summary>
	private static void ApplyAll()
	{
		foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
			if (!piece.m_canBeRemoved || Opened.Contains(piece)) Apply(piece);
	}

	/// <summary>
	/// A piece that is loaded.
	/// </summary>
	[HarmonyPatch(typeof (Piece), "Awake")]
	[HarmonyPostfix]
	private static void Loaded(Piece __instance)
	{
		if (!__instance.m_canBeRemoved) Apply(__instance);
	}

	/// <summary>
	/// A piece just placed by a player.
	/// </summary>
	[HarmonyPatch(typeof (Piece), "SetCreator")]
	[HarmonyPostfix]
	private static void Built(Piece __instance)
	{
		// Apply opens only pieces IsPlacedByPlayer accepts, so it runs again once the creator is
		// set.
		if (!__instance.m_canBeRemoved) Apply(__instance);
	}

	/// <summary>
	/// Opens a player's own vehicle that belongs in the ship, cart or siege category, and closes it again when the
	/// config has turned away from that category (pieces opened by others are not taken away).
	/// </summary>
	private static void Apply(Piece piece)
	{
		if (piece == null) return;
		Kind kind = KindOf(piece);
		if (kind == Kind.None) return;
		// The default arm is only reached for Siege, since None has already returned.
		bool open = piece.IsPlacedByPlayer() && kind switch
		{
			Kind.Cart => _carts.Value,
			Kind.Ship => _ships.Value,
			_ => _siege.Value,
		};
		if (open && !piece.m_canBeRemoved)
		{
			piece.m_canBeRemoved = true;
			// Entries for destroyed pieces compare equal to null and are pruned here.
			Opened.RemoveWhere(p => p == null);
			Opened.Add(piece);
		}
		else if (!open && Opened.Remove(piece)) piece.m_canBeRemoved = false;
	}

	/// <summary>
	/// What kind a piece is: a ship by its ship script, a cart by its wagon script, and among those a ram or a
	/// catapult by its prefab name.
	/// </summary>
	private static Kind KindOf(Piece piece)
	{
		// The ship check comes first, so a piece with both scripts counts as a ship.
		if (piece.GetComponentInChildren<Ship>() != null) return Kind.Ship;
		if (piece.GetComponentInChildren<Vagon>() == null) return Kind.None;
		string name = Utils.GetPrefabName(piece.gameObject);
		return name == "BatteringRam" || name == "Catapult" ? Kind.Siege : Kind.Cart;
	}

	private enum Kind
	{
		None,
		Ship,
		Cart,
		Siege,
	}

	/// <summary>
	/// An opened ship that can not be removed, or an opened cart or siege engine that is attached, can not be
	/// taken apart.
	/// </summary>
	[HarmonyPatch(typeof (Piece), "CanBeRemoved")]
	[HarmonyPostfix]
	private static void NotInUse(Piece __instance, ref bool __result)
	{
		// A false result from the game always stands. Only pieces this module opened get the extra
		// checks.
		if (!__result || !Opened.Contains(__instance)) return;
		Ship ship = __instance.GetComponentInChildren<Ship>();
		if (ship != null && !ship.CanBeRemoved()) __result = false;
		Vagon vagon = __instance.GetComponentInChildren<Vagon>();
		if (vagon != null && vagon.IsAttached()) __result = false;
	}
}

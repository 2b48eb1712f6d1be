using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DrabeDex;

/// <summary>
/// While the hammer is out, a line below the crosshair: how stable the piece aimed at (or the ghost
/// being placed) ends up, as a share of the most support its material can have, and a warning when
/// it stays below the least it needs to stand.
/// </summary>
public class StabilityMeter : MonoBehaviour
{
	/// <summary>Asked every frame, so a setting or switch takes effect at once.</summary>
	public static Func<bool> Wanted = () => false;
	public static Func<bool> ShowValue = () => false;

	private static StabilityMeter _instance;
	private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
	private TextMeshProUGUI _text;

	/// <summary>The line follows the game's own crosshair update.</summary>
	public static void Patch(Harmony harmony) =>
		harmony.Patch(AccessTools.Method(typeof(Hud), "UpdateCrosshair"), postfix: new HarmonyMethod(typeof(StabilityMeter), nameof(AfterCrosshair)));

	private void Awake() => _instance = this;

	private void OnDestroy()
	{
		if (_text) Destroy(_text.gameObject);
		if (_instance == this) _instance = null;
	}

	private static void AfterCrosshair(Hud __instance, Player player)
	{
		if (_instance) _instance.Show(__instance, player);
	}

	private void Show(Hud hud, Player player)
	{
		string line = Wanted() && player != null && player.InPlaceMode() ? Describe(Target(player)) : null;
		if (_text == null)
		{
			if (line == null) return;
			var below = new GameObject("StabilityMeter");
			below.transform.SetParent(hud.m_crosshair.transform, false);
			below.transform.localPosition = new Vector3(0f, -40f, 0f);
			_text = below.AddComponent<TextMeshProUGUI>();
			_text.alignment = TextAlignmentOptions.Center;
			_text.fontSize = 18f;
		}
		_text.gameObject.SetActive(line != null);
		_text.text = line ?? "";
	}

	/// <summary>The ghost being placed, else the piece under the crosshair.</summary>
	private static WearNTear Target(Player player)
	{
		GameObject ghost = Ghost(player);
		if (ghost != null && ghost.activeSelf) return ghost.GetComponent<WearNTear>();
		Piece hovered = player.GetHoveringPiece();
		return hovered != null ? hovered.GetComponent<WearNTear>() : null;
	}

	private static string Describe(WearNTear wear)
	{
		if (wear == null) return null;
		float support = wear.GetSupport(), max = wear.GetMaxSupport(), min = wear.GetMinSupport();
		string line = $"Stability {(max > 0f ? Mathf.Clamp01(support / max) : 0f) * 100f:0}%";
		if (ShowValue()) line += $" (support {support:0} of {max:0}, needs {min:0})";
		if (support < min) line += "\nWill collapse";
		return line;
	}
}

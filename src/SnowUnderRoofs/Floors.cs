/*
 * Stops deep snow from acting on characters who stand on building pieces in the DeepNorth biome.
 * Prefixes on UpdateWalking and UpdateGroundContact set the character's m_deepSnowSlowMax to zero
 * when a piece lies under its feet, and finalizers put the value back, so the change lasts only
 * for that call. One character at a time is held in the shared fields _hidden and _was. A separate
 * postfix swaps a snow footstep material for one that matches the piece's material. Bind must run
 * before any patch fires, because it sets both the switch and the ray mask.
 */
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace SnowUnderRoofs;

internal static class Floors
{
	internal static ConfigEntry<bool> On = null!;

	private static readonly AccessTools.FieldRef<Character, Heightmap.Biome> LastBiome =
		AccessTools.FieldRefAccess<Character, Heightmap.Biome>("m_lastBiome");

	private static int _mask;
	private static Character? _hidden;
	private static float _was;

	internal static void Bind(ModuleConfig config)
	{
		On = config.Bind("General", "No deep snow on floors", true,
			"In the Deep North, standing on a floor (or stairs, a beam, any building piece) over deep snow no longer throws up snow clouds when you land or step, no longer slows you as if wading, and footsteps sound like the floor. The game measured the snow of the terrain under the floor.");
		_mask = LayerMask.GetMask("piece");
	}

	private static WearNTear? PieceUnder(Vector3 feet)
	{
		// The ray starts 0.3 m above the feet and runs 0.8 m down, so it finds pieces up to 0.5 m
		// below the feet. It tests only the piece layer and skips triggers.
		if (!Physics.Raycast(feet + Vector3.up * 0.3f, Vector3.down, out var hit, 0.8f, _mask, QueryTriggerInteraction.Ignore))
			return null;
		// The hit collider may sit on a child object, so the WearNTear is looked up through its
		// parents. The result is null when there is none.
		return hit.collider ? hit.collider.GetComponentInParent<WearNTear>() : null;
	}

	private static void Hide(Character c)
	{
		// Any character still held is restored first, so _was is never overwritten before it has
		// been put back.
		Show();
		// A slow value of zero means there is nothing to hide. The biome is the one the character
		// last recorded, read through the field reference.
		if (!On.Value || c == null || c.m_deepSnowSlowMax == 0 || LastBiome(c) != Heightmap.Biome.DeepNorth) return;
		if (PieceUnder(c.transform.position) == null) return;
		_hidden = c;
		// The exact value is kept so Show can write it back unchanged.
		_was = c.m_deepSnowSlowMax;
		c.m_deepSnowSlowMax = 0;
	}

	private static void Show()
	{
		// This uses Unity's null check, so nothing is written to a destroyed character.
		if (_hidden) _hidden!.m_deepSnowSlowMax = _was;
		_hidden = null;
	}

	[HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking)), HarmonyPrefix]
	private static void BeforeWalking(Character __instance) => Hide(__instance);

	/// <summary>
	/// A finalizer runs even when UpdateWalking throws, so the slow value is restored either way.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking)), HarmonyFinalizer]
	private static void AfterWalking() => Show();

	[HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact)), HarmonyPrefix]
	private static void BeforeContact(Character __instance) => Hide(__instance);

	[HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact)), HarmonyFinalizer]
	private static void AfterContact() => Show();

	[HarmonyPatch(typeof(FootStep), nameof(FootStep.GetGroundMaterial)), HarmonyPostfix]
	private static void Footstep(Vector3 point, ref FootStep.GroundMaterial __result)
	{
		var snow = __result == FootStep.GroundMaterial.Snow || __result == FootStep.GroundMaterial.DeepSnow ||
			__result == FootStep.GroundMaterial.NonSlipSnow;
		// Only snow results are replaced. Every other ground material is left as the game chose
		// it.
		if (!On.Value || !snow) return;
		var piece = PieceUnder(point);
		if (piece == null) return;
		switch (piece.m_materialType)
		{
			case WearNTear.MaterialType.Wood:
			case WearNTear.MaterialType.HardWood:
				__result = FootStep.GroundMaterial.Wood;
				break;
			case WearNTear.MaterialType.Stone:
			case WearNTear.MaterialType.Marble:
			case WearNTear.MaterialType.Ashstone:
			case WearNTear.MaterialType.Ancient:
				__result = FootStep.GroundMaterial.Stone;
				break;
			case WearNTear.MaterialType.Iron:
				__result = FootStep.GroundMaterial.Metal;
				break;
			case WearNTear.MaterialType.Ruby:
				__result = FootStep.GroundMaterial.SolidStone;
				break;
			// Piece materials that are not listed give the default step sound.
			default:
				__result = FootStep.GroundMaterial.Default;
				break;
		}
	}
}

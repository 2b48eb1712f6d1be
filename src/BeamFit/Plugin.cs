using HarmonyLib;
using SolveRa;
using UnityEngine;

namespace BeamFit;

/// <summary>
/// An ashwood beam set into a Grausten wall goes onto the wall's middle, so it shows evenly on both
/// faces instead of half hidden in it, or flush with one face where the two flicker.
/// </summary>
public class Plugin : FentetorModule
{
	private void Awake() => PatchModule(typeof(Plugin));

	[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece)), HarmonyPrefix]
	private static void Placing(Piece piece, ref Vector3 pos)
	{
		if (piece == null || !Is(piece.gameObject, "ashwood", "beam")) return;
		foreach (WearNTear wall in WearNTear.GetAllInstances())
		{
			Collider box = Is(wall.gameObject, "grausten", "wall") ? wall.GetComponentInChildren<Collider>() : null;
			if (box == null) continue;
			Bounds reach = box.bounds;
			// A beam flush with a face has its middle up to half a beam outside the wall.
			reach.Expand(0.5f);
			if (!reach.Contains(pos)) continue;
			Vector3 across = wall.transform.forward;
			pos -= across * Vector3.Dot(pos - box.bounds.center, across);
			return;
		}
	}

	private static bool Is(GameObject piece, string material, string kind)
	{
		string name = piece.name.ToLowerInvariant();
		return name.Contains(material) && name.Contains(kind);
	}
}

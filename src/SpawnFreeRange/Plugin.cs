/*
 * Widens the areas around player buildings where enemies don't spawn. Every EffectArea that
 * carries the PlayerBase flag is recorded with its kind and its collider size, both the ones found
 * at start and those that wake later. A postfix on IsPointInsideArea then checks a point against
 * these areas, scaled by the configured factor for their kind. If the point falls inside one, the
 * postfix answers with an EffectArea held on an inactive holder object whose type is PlayerBase.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace SpawnFreeRange;

public class Plugin : FentetorModule
{
	private enum Kind { Station, Fire, Portal, Other }

	private sealed class Area
	{
		public EffectArea Effect = null!;
		public Piece Piece = null!;
		public Kind Kind;
		public float Radius;
		public float HalfHeight;
	}

	/// <summary>
	/// The array is indexed by (int)Kind and has one entry for each of the four enum values.
	/// </summary>
	private static readonly ConfigEntry<float>[] Range = new ConfigEntry<float>[4];
	/// <summary>
	/// Portals are tested as a column with this half height instead of as a ball.
	/// </summary>
	private const float PortalHalfHeight = 100f;

	private static readonly List<Area> Areas = new();
	private static readonly HashSet<EffectArea> Known = new();
	private static GameObject _holder = null!;
	private static EffectArea _baseAnswer = null!;

	private void Awake()
	{
		Range[(int) Kind.Station] = Bind("Workbenches and crafting stations", 2, "Workbench, forge, artisan table, black forge, galdr table and other crafting stations (20 m in vanilla).");
		Range[(int) Kind.Fire] = Bind("Campfires and fires", 2, "Campfires (25 m in vanilla), hearths and bonfires (30 m), torches, braziers and other fires (mostly 20 m).");
		Range[(int) Kind.Portal] = Bind("Portals", 2, "Portals (20 m in vanilla, as a ball). Here a column like a workbench, so nothing spawns below a portal on a tower or a cliff either.");
		Range[(int) Kind.Other] = Bind("Other buildings", 1f, "Everything else with a spawn-free area: beds, smelters, kilns, ovens, guard stones and more (mostly 20 m).");

		_holder = new GameObject("Fentetor Spawn-Free Range");
		// The holder is inactive, so Unity does not run Awake on the EffectArea added to it.
		_holder.SetActive(false);
		DontDestroyOnLoad(_holder);
		_baseAnswer = _holder.AddComponent<EffectArea>();
		_baseAnswer.m_type = EffectArea.Type.PlayerBase;

		PatchModule(typeof(Plugin));
		// This picks up areas that woke before the patch existed. Known stops the Awake postfix
		// from adding them a second time.
		foreach (var area in EffectArea.GetAllAreas()) Add(area);
	}

	private ConfigEntry<float> Bind(string key, float value, string what) =>
		Config.Bind("Range", key, value,
			new ConfigDescription(
				$"How far enemies stay from spawning around these, times their vanilla range: 2 = twice as far, 1 = vanilla. {what}",
				new AcceptableValueRange<float>(1, 5)));

	private void OnDestroy()
	{
		Areas.Clear();
		Known.Clear();
		if (_holder) Destroy(_holder);
	}

	[HarmonyPatch(typeof(EffectArea), nameof(EffectArea.Awake)), HarmonyPostfix]
	private static void AreaLoaded(EffectArea __instance) { Add(__instance); }

	private static void Add(EffectArea? effect)
	{
		// This is a bitwise test, so areas whose type has other flags set next to PlayerBase still
		// count.
		if (effect == null || (effect.m_type & EffectArea.Type.PlayerBase) == 0 || effect == _baseAnswer || Known.Contains(effect)) return;
		var trigger = effect.GetComponent<Collider>();
		var size = effect.transform.lossyScale.x;
		var area = new Area { Effect = effect, Piece = effect.GetComponentInParent<Piece>(), Kind = KindOf(effect) };
		switch (trigger)
		{
			case SphereCollider ball:
				area.Radius = ball.radius * size;
				break;
			case CapsuleCollider column:
				area.Radius = column.radius * size;
				// For example, a capsule with radius 20, height 10 and scale 1 gives radius 20 and
				// half height 5.
				area.HalfHeight = column.height * effect.transform.lossyScale.y / 2;
				break;
			// Triggers with any other collider shape are not tracked.
			default:
				return;
		}

		// This runs after the shape switch, so a portal with a sphere trigger also becomes a
		// column.
		if (area.Kind == Kind.Portal) area.HalfHeight = PortalHalfHeight;
		if (area.Radius <= 0) return;
		// Destroyed areas are pruned each time one is added, which keeps both lists from growing
		// as areas unload.
		Areas.RemoveAll(a => a.Effect == null);
		Known.RemoveWhere(e => e == null);
		Known.Add(effect);
		Areas.Add(area);
	}

	private static Kind KindOf(EffectArea effect)
	{
		if (effect.GetComponentInParent<TeleportWorld>()) return Kind.Portal;
		if (effect.GetComponentInParent<CraftingStation>()) return Kind.Station;
		if (effect.GetComponentInParent<Fireplace>()) return Kind.Fire;
		return Kind.Other;
	}

	[HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointInsideArea)), HarmonyPostfix]
	private static void Wider(Vector3 p, EffectArea.Type type, ref EffectArea? __result)
	{
		// The method acts only when the game found no area, so a result from the game is always
		// kept.
		if ((type & EffectArea.Type.PlayerBase) == 0 || Areas.Count == 0 || __result != null) return;

		for (var i = 0; i < Areas.Count; i++)
		{
			var area = Areas[i];
			var factor = Range[(int) area.Kind].Value;
			// A factor of 1 gives nothing beyond the game's own test, except for portals, whose
			// shape changes from ball to column.
			if (factor <= 1 && area.Kind != Kind.Portal) continue;
			if (area.Effect == null || !area.Effect.gameObject.activeInHierarchy || area.Piece == null || !area.Piece.IsPlacedByPlayer())
				continue;

			var offset = area.Effect.transform.position - p;
			var reach = area.Radius * factor;
			// A column compares horizontal distance with the reach and height difference with the
			// half height. For example, radius 20 and factor 2 give a reach of 40, so a point 30 m
			// away and 3 m up in a column with half height 5 counts as inside. A sphere compares
			// the full 3D distance instead.
			var inside = area.HalfHeight > 0
				? offset.x * offset.x + offset.z * offset.z <= reach * reach && Mathf.Abs(offset.y) <= area.HalfHeight
				: offset.sqrMagnitude <= reach * reach;
			if (!inside) continue;

			// The first matching area ends the search.
			__result = _baseAnswer;
			return;
		}
	}
}

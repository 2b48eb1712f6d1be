/*
 * Makes each crafting station's build range configurable. Learn records every station prefab's
 * normal range and extra range per level, and binds one entry per station name. Apply writes the
 * configured range into a station instance and scales its per-level extra range in proportion.
 * Stations are updated at Start and whenever an entry changes. When the module is destroyed, _on
 * is cleared and every station gets its recorded normal values back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace StationRange;

public class Plugin : FentetorModule
{
	private const string Section = "Stations";

	private static Plugin _instance = null!;
	/// <summary>
	/// This chooses between the configured range and the recorded normal one in Apply.
	/// </summary>
	private static bool _on;

	private sealed class Station
	{
		public float Range;
		public float PerLevel;
		public ConfigEntry<float> Setting = null!;
	}

	private static readonly Dictionary<string, Station> Stations = new();

	private static readonly AccessTools.FieldRef<List<CraftingStation>> AllStations =
		AccessTools.StaticFieldRefAccess<List<CraftingStation>>(AccessTools.Field(typeof(CraftingStation), "m_allStations"));

	private static readonly AccessTools.FieldRef<CraftingStation, float> UpdateTimer =
		AccessTools.FieldRefAccess<CraftingStation, float>("m_updateExtensionTimer");

	private void Awake()
	{
		_instance = this;
		_on = true;
		PatchModule(typeof(Plugin));
		// A scene already loaded when the module starts is learned here, because its Awake postfix
		// has already run.
		if (ZNetScene.instance) Learn(ZNetScene.instance);
		ApplyAll();
	}

	private void OnDestroy()
	{
		_on = false;
		ApplyAll();
	}

	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake)), HarmonyPostfix]
	private static void SceneAwake(ZNetScene __instance) { Learn(__instance); }

	private static void Learn(ZNetScene scene)
	{
		var added = false;
		foreach (var prefab in scene.m_prefabs)
		{
			var craft = prefab ? prefab.GetComponent<CraftingStation>() : null;
			// Stations with no build range are skipped, which also keeps the division in Apply
			// from using zero.
			if (craft == null || string.IsNullOrEmpty(craft.m_name) || craft.m_rangeBuild <= 0) continue;
			if (Stations.ContainsKey(craft.m_name)) continue;

			var name = Localization.instance != null ? Localization.instance.Localize(craft.m_name) : craft.m_name;
			var normal = craft.m_rangeBuild;
			var upgrading = craft.m_extraRangePerLevel > 0 ? $" Each upgrade adds {craft.m_extraRangePerLevel:0.#} m (normally), scaled the same way." : "";
			var setting = _instance.Config.Bind(Section, name + " (m)", normal, new ConfigDescription(
				$"Build range of the {name}, in meters. Normal is {normal:0.#}.{upgrading}",
				new AcceptableValueRange<float>(1, 200)));
			setting.SettingChanged += (_, _) => ApplyAll();
			// The entry is keyed by the raw m_name, which is what Apply looks up.
			Stations[craft.m_name] = new Station { Range = normal, PerLevel = craft.m_extraRangePerLevel, Setting = setting };
			added = true;
		}
		if (added) SettingOrder.Apply(_instance.Config.File);
	}

	private static void ApplyAll()
	{
		var all = AllStations();
		if (all == null) return;
		foreach (var station in all) Apply(station);
	}

	private static void Apply(CraftingStation station)
	{
		if (station == null || !Stations.TryGetValue(station.m_name, out var entry)) return;
		// A station whose name was never learned keeps the values it already has.
		var range = _on ? entry.Setting.Value : entry.Range;
		station.m_rangeBuild = range;
		// For example, a normal range of 20 with 4 per level and a setting of 40 gives 8 per
		// level.
		station.m_extraRangePerLevel = entry.PerLevel * range / entry.Range;
		UpdateTimer(station) = 2;
	}

	[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Start)), HarmonyPostfix]
	private static void StationStart(CraftingStation __instance) { Apply(__instance); }
}

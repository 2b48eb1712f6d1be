/*
 * Sets how far station upgrades may stand from their crafting station. A general distance, and
 * optional entries per station made from the scene's prefabs, are resolved by DistanceFor. The
 * result is written into each extension as it wakes, and into every existing extension whenever
 * the general switch, the distance or a per-station entry changes. A postfix can also clear the
 * game's check for upgrades of the same kind built close together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace StationExtensionRange;

public class Plugin : FentetorModule
{
	public const string Guid = "fentetor.valheim.stationextensionrange";
	public const string Name = "Fentetor's Station Extension Range";
	public const string Version = "1.0.1";

	private const float VanillaDistance = 5;
	private const string PerStation = "Per station";

	private static Plugin _instance = null!;
	
	private static ConfigEntry<bool> _enabled = null!;
	private static ConfigEntry<bool> _allowClose = null!;
	private static ConfigEntry<float> _distance = null!;
	private static readonly Dictionary<string, ConfigEntry<float>> StationDistance = new();

	private static readonly AccessTools.FieldRef<List<StationExtension>> AllExtensions =
		AccessTools.StaticFieldRefAccess<List<StationExtension>>(AccessTools.Field(typeof(StationExtension), "m_allExtensions"));

	private void MigrateConfig()
	{
		// The path is this module's config file name with the guid prefix swapped for a different
		// one.
		var oldFile = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "jdoe.valheim.") + ".cfg");
		// The copy happens only when this module has no config yet and the other file exists, so
		// an existing config is never overwritten.
		if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldFile)) return;

		File.Copy(oldFile, Config.ConfigFilePath);
		// Reload makes the later Bind calls read the copied values.
		Config.Reload();
	}

	private void Awake()
	{
		_instance = this;
		// This must run before any Bind so the entries come from the copied file.
		MigrateConfig();

		_enabled = Config.Bind("General", "Enabled", true, "Turn the mod on or off.");
		_distance = Config.Bind("General", "Connection distance (m)", 30f, new ConfigDescription(
			$"How far a station upgrade (chopping block, tanning rack, forge bellows, ...) can be from its crafting station, in meters. Normal is {VanillaDistance:0}. Stations with their own distance under \"{PerStation}\" use that instead.",
			new AcceptableValueRange<float>(1, 100)));
		_allowClose = Config.Bind("General", "Allow extensions next to each other", true, "Upgrades of the same kind can be built close together (normally blocked).");

		// _allowClose needs no handler because the postfix reads it on every call.
		_enabled.SettingChanged += (_, _) => ApplyAll();
		_distance.SettingChanged += (_, _) => ApplyAll();

		PatchModule(typeof(Plugin));
		// Switched on with a world loaded, the scene postfix has already run: learn and apply now.
		if (ZNetScene.instance) SceneAwake(ZNetScene.instance);
		// This runs after the per-station entries are learned, so extensions that already exist
		// get their own distance.
		ApplyAll();
	}

	private static float DistanceFor(StationExtension extension)
	{
		// When the module is off, the game's 5 m is applied.
		if (!_enabled.Value) return VanillaDistance;

		var name = extension.m_craftingStation ? extension.m_craftingStation.m_name : null;
		// A per-station value of 0 falls back to the general one. For example, with a general 30
		// m, a forge entry of 0 gives 30 and a forge entry of 12 gives 12.
		if (name != null && StationDistance.TryGetValue(name, out var own) && own.Value > 0)
			return own.Value;
		return _distance.Value;
	}

	private static void ApplyAll()
	{
		var all = AllExtensions();
		if (all == null) return;
		foreach (var extension in all)
			if (extension) extension.m_maxStationDistance = DistanceFor(extension);
	}

	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake)), HarmonyPostfix]
	private static void SceneAwake(ZNetScene __instance)
	{
		var added = false;
		foreach (var prefab in __instance.m_prefabs)
		{
			var extension = prefab ? prefab.GetComponent<StationExtension>() : null;
			var station = extension ? extension.m_craftingStation : null;
			// Several upgrade prefabs can share one station, so each station name is bound only
			// once.
			if (station == null || string.IsNullOrEmpty(station.m_name) ||
			    StationDistance.ContainsKey(station.m_name))
				continue;

			// The lookup key stays the raw m_name, while the config key uses the localized name
			// when localization is available.
			var name = Localization.instance != null ? Localization.instance.Localize(station.m_name) : station.m_name;
			var entry = _instance.Config.Bind(PerStation, name + " (m)", 0f, new ConfigDescription(
				$"Own connection distance for {name} upgrades, in meters. 0 = use the general distance.",
				new AcceptableValueRange<float>(0, 100)));
			entry.SettingChanged += (_, _) => ApplyAll();
			StationDistance[station.m_name] = entry;
			added = true;
		}

		// This runs only when this pass bound at least one new entry.
		if (added) SettingOrder.Apply(_instance.Config.File);
	}

	[HarmonyPatch(typeof(StationExtension), nameof(StationExtension.Awake)), HarmonyPrefix]
	private static void ExtensionAwake(StationExtension __instance)
	{
		// As a prefix, this sets the distance before the game's Awake body runs.
		__instance.m_maxStationDistance = DistanceFor(__instance);
	}

	[HarmonyPatch(typeof(StationExtension), nameof(StationExtension.OtherExtensionInRange)), HarmonyPostfix]
	private static void OtherExtensionInRange(ref bool __result)
	{
		// Reporting no other extension in range allows close building only while both switches are
		// on.
		if (_enabled.Value && _allowClose.Value) __result = false;
	}
}

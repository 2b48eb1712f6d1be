/*
 * Registers the host-synced terrain settings at load, after copying over an older config file if
 * one exists, and patches the level and height-limit code straight away. The tool patches wait
 * until Start, which first checks the loaded plugins for any listed overlapping mod; if one is
 * found, only the level strength and height limit stay active. Update passes each frame to
 * Tools.Tick only after Start has turned the tools on. OnDestroy removes the tool patches if they
 * were applied and calls Reset on Sending and Ops, so a later load starts with no leftover click
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace LevelStrength
{
	/// <summary>
	/// Terrain tools: how flat the hoe's Level ground makes things (0 = normal, only the middle gets flat; 100 = the whole circle becomes exactly
	/// flat), how far any tool can move the ground, plus bigger hoe and cultivator tools with square mode, a steady outline and new hoe pieces.
	/// </summary>
	[SynchronizationMode(AdminOnlyStrictness.Always)]
	public partial class Plugin : FentetorModule
	{
		/// <summary>
		/// MigrateConfig builds the older config file name by swapping the leading prefix of this
		/// id, so changing the id also changes which old file is looked for.
		/// </summary>
		public const string Guid = "fentetor.valheim.levelstrength";
		public const  string Name    = "Fentetor's Terrain Tools";
		public const  string Version = "2.0.0";

		/// <summary>The game's own height limit on terrain changes, in meters.</summary>
		internal const float VanillaLimit = 8f;

		/// <summary>
		/// Assigned in Awake; Sending reads it with a null check, so a log call made before Awake
		/// does nothing instead of throwing.
		/// </summary>
		internal static ManualLogSource                Log;
		/// <summary>
		/// Every entry below is bound in Awake and kept static so the patch classes can read it
		/// directly; the entries given the shared sync attribute are marked admin-only.
		/// </summary>
		internal static ConfigEntry<int>               Strength;
		internal static ConfigEntry<int>               SmoothStrength;
		internal static ConfigEntry<float>             MaxHeightChange;
		internal static ConfigEntry<float>             MaxRadius;
		internal static ConfigEntry<float>             RadiusStep;
		internal static ConfigEntry<float>             RaiseStep;
		internal static ConfigEntry<bool>              IncludeCultivator;
		internal static ConfigEntry<bool>              SteadyOutline;
		internal static ConfigEntry<KeyCode>           RadiusKey;
		internal static ConfigEntry<KeyCode>           StepKey;
		internal static ConfigEntry<KeyboardShortcut>  SquareKey;

		/// <summary>Other mods that do the same jobs; when one is present the tool features stay out of the way.</summary>
		private static readonly Dictionary<string, string> Overlapping = new Dictionary<string, string>
		{
			{ "terrahoe", "TerraHoe" },
			{ "Searica.Valheim.TerrainTools", "Advanced Terrain Modifiers" },
		};

		/// <summary>
		/// Set only in Start when no overlapping mod is loaded; it gates Tools.Tick in Update and
		/// Tools.Remove in OnDestroy.
		/// </summary>
		internal static bool ToolsOn;
		private  bool       _started;

		/// <summary>
		/// Must run before any Bind call, so that the reloaded values are the ones the entries pick
		/// up.
		/// </summary>
		private void MigrateConfig()
		{
			string old = System.IO.Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
			// An existing current file always wins, and the old file is only copied, never changed
			// or removed.
			if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(old)) return;
			System.IO.File.Copy(old, Config.ConfigFilePath);
			Config.Reload();
		}

		private void Awake()
		{
			MigrateConfig();
			Log = Logger;

			// One attributes object is shared by every admin-only entry.
			var sync = new ConfigurationManagerAttributes { IsAdminOnly = true };
			Strength          = Config.Bind("Level ground", "Level strength", 0, new ConfigDescription(
				"How flat the hoe's Level ground makes things: 0 = normal (only the middle gets flat), 100 = the whole circle becomes exactly flat. Set by the host, the same for everyone.",
				new AcceptableValueRange<int>(0, 100), sync));
			MaxHeightChange   = Config.Bind("Level ground", "Max height change (m)", VanillaLimit, new ConfigDescription(
				"How far the ground can be raised above or dug below how the world made it, in meters: the game allows 8 (and only 1 for the hoe's Level ground). Counts for levelling, raising, digging and every tool here. Set by the host, the same for everyone (players without this mod see at most 8 m).",
				new AcceptableValueRange<float>(VanillaLimit, 200f), sync));
			IncludeCultivator = Config.Bind("Level ground", "Include cultivator", false,
				new ConfigDescription("Also use this strength for the cultivator, which smooths the ground the same way. Set by the host, the same for everyone.", null, sync));

			MaxRadius         = Config.Bind("Tools", "Max radius (m)", 30f, new ConfigDescription(
				"The largest size a hoe or cultivator tool can be given with the mouse wheel. Set by the host, the same for everyone.",
				new AcceptableValueRange<float>(2f, 100f), sync));
			RadiusKey         = Config.Bind("Tools", "Size key", KeyCode.LeftShift, "Hold this key and turn the mouse wheel to make the selected hoe or cultivator tool bigger or smaller. Every tool keeps its own size.");
			RadiusStep        = Config.Bind("Tools", "Size step (m)", 0.5f, new ConfigDescription("How much one notch of the mouse wheel changes the size.", new AcceptableValueRange<float>(0.1f, 5f)));
			SquareKey         = Config.Bind("Tools", "Square key", new KeyboardShortcut(KeyCode.G), "Switches every hoe and cultivator tool between round and square (lined up with the ground's 1 m grid), for neat paths, fields and floors.");
			StepKey           = Config.Bind("Tools", "Raise and lower step key", KeyCode.LeftControl, "With Raise or Lower selected: hold this key and turn the mouse wheel to change how much one click moves the ground.");
			RaiseStep         = Config.Bind("Tools", "Raise and lower step (m)", 0.25f, new ConfigDescription("How much one click of Raise or Lower moves the ground, in meters.", new AcceptableValueRange<float>(0.05f, 2f)));
			SmoothStrength    = Config.Bind("Tools", "Smooth strength (%)", 50, new ConfigDescription("How much one click of Smooth evens out the ground: 100 = as even as it gets in one click.", new AcceptableValueRange<int>(10, 100)));
			SteadyOutline     = Config.Bind("Tools", "Steady outline", true, "Show a steady outline on the ground of exactly what the tool changes, instead of the game's pulsing circle.");

			// Runs after every Bind call because FromLevelStrength writes into the bound entries;
			// FirstTime decides from that key whether to run it.
			if (FirstTime("from level strength")) FromLevelStrength();

			// These patches go in whatever other mods are loaded; only the tool patches in Start
			// depend on the overlap check.
			PatchModule(typeof(Doing));
			Limits.PatchHeights(ModuleHarmony);
			Logger.LogInfo("Terrain tools ready.");
		}

		private void Start()
		{
			_started = true;
			// Looks each listed plugin id up in the loaded plugins and takes the display name of a
			// match, or null when none is loaded.
			string overlap = Overlapping.Where(p => Chainloader.PluginInfos.ContainsKey(p.Key)).Select(p => p.Value).FirstOrDefault();
			if (overlap != null)
			{
				Logger.LogWarning(overlap + " is installed: it does the same jobs, so only Level strength and the height limit run here (no tool sizes, square mode, outline or new hoe pieces). Remove it to use them.");
				return;
			}
			ToolsOn = true;
			PatchModule(typeof(Sending));
			Limits.PatchSquares(ModuleHarmony);
			PatchModule(typeof(Tools));
		}

		private void Update()
		{
			if (_started && ToolsOn) Tools.Tick();
		}

		private void OnDestroy()
		{
			// Removal is skipped when Start never applied the tool patches.
			if (ToolsOn) Tools.Remove();
			ToolsOn = false;
			Sending.Reset();
			Ops.Reset();
		}

		/// <summary>Carries "Fentetor's Level Strength"'s settings over on the first start after this mod replaced it.</summary>
		private void FromLevelStrength()
		{
			// A missing old file, or any read or parse error, leaves the values that are already
			// bound; an error only logs a warning.
			try
			{
				string old = System.IO.Path.Combine(Paths.ConfigPath, "fentetor.valheim.building.cfg");
				if (!System.IO.File.Exists(old)) return;
				var wanted = new Dictionary<string, ConfigEntryBase>
				{
					{ "Level strength",       Strength },
					{ "Max height change (m)", MaxHeightChange },
					{ "Include cultivator",   IncludeCultivator },
				};
				bool inSection = false;
				foreach (string raw in System.IO.File.ReadAllLines(old))
				{
					string line = raw.Trim();
					// A header line switches the reader in or out of the one section that holds
					// the wanted keys, so keys with the same names under other headers are
					// ignored.
					if (line.StartsWith("[") && line.EndsWith("]"))
					{
						inSection = line == "[Level Strength - Level ground]";
						continue;
					}
					// Splits the line as "key = value": with "Level strength = 40" the key is
					// "Level strength" and "40" goes to SetSerializedValue. Lines with no
					// separator, an empty key or a leading "#" are skipped.
					int at = line.IndexOf(" = ", StringComparison.Ordinal);
					if (!inSection || line.StartsWith("#") || at <= 0) continue;
					if (wanted.TryGetValue(line.Substring(0, at).Trim(), out ConfigEntryBase entry)) entry.SetSerializedValue(line.Substring(at + 3));
				}
			}
			catch (Exception e)
			{
				Logger.LogWarning("Level Strength's settings not carried over: " + e.Message);
			}
		}
	}
}

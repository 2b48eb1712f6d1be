using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SolveRa;
using UnityEngine;

namespace StationExtensionRange
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.stationextensionrange";
        public const string Name = "Fentetor's Station Extension Range";
        public const string Version = "1.0.1";

        private const float VanillaDistance = 5f;
        private const string PerStation = "Per station";

        private static Plugin _instance;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _allowClose;
        private static ConfigEntry<float> _distance;

        private void MigrateConfig()
        {
            // Looks for the file under the other prefix and copies it in only when this module's
            // config path has no file yet.
            string oldFile = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // Config.ConfigFilePath is the combined mod's own file, and Reload does nothing here,
            // so in practice this only runs before that file exists.
            if (!System.IO.File.Exists(Config.ConfigFilePath) && System.IO.File.Exists(oldFile))
            {
                System.IO.File.Copy(oldFile, Config.ConfigFilePath);
                Config.Reload();
            }
        }

        private void Awake()
        {
            // The static patches reach this instance's Config through _instance.
            _instance = this;
            MigrateConfig();

            _enabled = Config.Bind("General", "Enabled", true, "Turn the mod on or off.");
            _distance = Config.Bind("General", "Connection distance (m)", 30f,
                new ConfigDescription("How far a station upgrade (chopping block, tanning rack, forge bellows, ...) can be from its crafting station, in meters. Normal is 5. Stations with their own distance under \"Per station\" use that instead.",
                    new AcceptableValueRange<float>(1f, 100f)));
            _allowClose = Config.Bind("General", "Allow extensions next to each other", true,
                "Upgrades of the same kind can be built close together (normally blocked).");

            // Both handlers push the new distance onto every upgrade already placed; Awake covers
            // only new ones.
            _enabled.SettingChanged += (_, __) => ApplyAll();
            _distance.SettingChanged += (_, __) => ApplyAll();

            PatchModule(typeof(Plugin));
        }

        private static readonly Dictionary<string, ConfigEntry<float>> StationDistance =
            new Dictionary<string, ConfigEntry<float>>();

        private static float DistanceFor(StationExtension extension)
        {
            if (!_enabled.Value)
            {
                return VanillaDistance;
            }
            string station = extension.m_craftingStation != null ? extension.m_craftingStation.m_name : null;
            // A per-station value of 0 means "use the general distance", so only values above 0
            // win.
            if (station != null && StationDistance.TryGetValue(station, out var own) && own.Value > 0f)
            {
                return own.Value;
            }
            return _distance.Value;
        }

        /// <summary>
        /// The game's own static list of all placed upgrades, read by reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<StationExtension>> AllExtensions =
            AccessTools.StaticFieldRefAccess<List<StationExtension>>(
                AccessTools.Field(typeof(StationExtension), "m_allExtensions"));

        private static void ApplyAll()
        {
            var all = AllExtensions.Invoke();
            if (all == null)
            {
                return;
            }
            foreach (StationExtension extension in all)
            {
                if (extension != null)
                {
                    extension.m_maxStationDistance = DistanceFor(extension);
                }
            }
        }

        // One slider per kind of station (chopping block, tanning rack, ...).
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void SceneAwake(ZNetScene __instance)
        {
            bool added = false;
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                StationExtension extension = prefab != null ? prefab.GetComponent<StationExtension>() : null;
                var station = extension != null ? extension.m_craftingStation : null;
                // Keyed by the station's internal name, so each kind of station gets one slider
                // even when several upgrades use it.
                if (station == null || string.IsNullOrEmpty(station.m_name) || StationDistance.ContainsKey(station.m_name))
                {
                    continue;
                }
                // Localize gives the name players see ("Chopping block", not "piece_chopblock").
                string name = Localization.instance != null ? Localization.instance.Localize(station.m_name) : station.m_name;
                // This runs when the scene wakes, after the module's Awake, so _instance and its
                // Config are already set.
                var entry = _instance.Config.Bind(PerStation, name + " (m)", 0f,
                    new ConfigDescription("Own connection distance for " + name +
                        " upgrades, in meters. 0 = use the general distance.",
                        new AcceptableValueRange<float>(0f, 100f)));
                entry.SettingChanged += (_, __) => ApplyAll();
                StationDistance[station.m_name] = entry;
                added = true;
            }
            // Give the new sliders their place in the settings list.
            if (added)
            {
                // Numbers only the sliders that are new, since the earlier ones already have an
                // Order.
                SettingOrder.Apply(_instance.Config.File);
            }
        }

        [HarmonyPatch(typeof(StationExtension), "Awake")]
        [HarmonyPrefix]
        private static void ExtensionAwake(StationExtension __instance)
        {
            // Prefix, so the distance is set before the game's Awake uses it.
            __instance.m_maxStationDistance = DistanceFor(__instance);
        }

        [HarmonyPatch(typeof(StationExtension), "OtherExtensionInRange")]
        [HarmonyPostfix]
        private static void OtherExtensionInRange(ref bool __result)
        {
            if (_enabled.Value && _allowClose.Value)
            {
                // Says no other upgrade is close, only while the mod and "Allow extensions next to
                // each other" are both on.
                __result = false;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// One sub-mod inside a combined mod. It looks like a plugin of its own
    /// (its own logger, its own settings, its own patches) but it has no
    /// settings file of its own and never shows on its own.
    /// </summary>
    public abstract class FentetorModule : MonoBehaviour
    {
        internal FentetorPlugin Host;
        internal ModuleInfo Info2;
        private ModuleConfig _config;
        private ManualLogSource _logger;
        private Harmony _harmony;

        /// <summary>Adds a line to the "Mods installed twice" popup.</summary>
        protected void ReportReplacedMod(string what)
        {
            // Falls back to StartingHost because this can be called from Awake, before Host is
            // set; with neither, the report is dropped.
            FentetorPlugin host = Host ?? FentetorPlugin.StartingHost;
            if (host == null)
            {
                return;
            }
            host.ReportReplaced(what);
        }

        internal ModuleConfig ConfigOrNull => _config;

        /// <summary>
        /// Made on first use. In Awake this reads StartingHost and StartingModule, so that first
        /// use has to happen during start-up.
        /// </summary>
        protected ModuleConfig Config =>
            _config = _config ?? new ModuleConfig((Host ?? FentetorPlugin.StartingHost).Config,
                                                  (Info2 ?? FentetorPlugin.StartingModule).Title);

        protected ManualLogSource Logger =>
            _logger = _logger ?? BepInEx.Logging.Logger.CreateLogSource("Fentetor's " + (Info2 ?? FentetorPlugin.StartingModule)?.Title);

        /// <summary>
        /// A random GUID in the id keeps each instance's patches apart, so UnpatchSelf removes only
        /// this module's.
        /// </summary>
        protected Harmony ModuleHarmony =>
            _harmony = _harmony ?? new Harmony(GetType().Namespace?.ToLowerInvariant() + "." + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Applies [HarmonyPatch] attributes found directly in the given type
        /// over this module's patcher.
        /// </summary>
        protected Harmony PatchModule(Type type)
        {
            ModuleHarmony.PatchAll(type);
            return ModuleHarmony;
        }

        /// <summary>
        /// Applies the module's [HarmonyPatch] classes even if they sit next to
        /// this module in its own namespace rather than on this class.
        /// </summary>
        protected Harmony PatchModuleNamespace()
        {
            string ns = GetType().Namespace;
            foreach (Type type in AccessTools.GetTypesFromAssembly(GetType().Assembly))
            {
                // Takes the module's own namespace and everything under it, e.g. "RoofSwap" and
                // "RoofSwap.Patches" but not "RoofSwapExtra".
                if (type.Namespace == ns || (type.Namespace != null && ns != null && type.Namespace.StartsWith(ns + ".")))
                {
                    ModuleHarmony.CreateClassProcessor(type).Patch();
                }
            }
            return ModuleHarmony;
        }

        internal void Teardown()
        {
            try
            {
                // Null when the module never patched anything.
                _harmony?.UnpatchSelf();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Unpatch: " + ex.Message);
            }
            Destroy(this);
        }
    }

    /// <summary>
    /// Stands in for a sub-mod's own ConfigFile: its settings go into the
    /// combined mod's settings file, in sections that start with the
    /// sub-mod's title.
    /// </summary>
    public sealed class ModuleConfig
    {
        /// <summary>
        /// Records the section and key as the sub-mod asked for them, without the title prefix, for
        /// copying old settings.
        /// </summary>
        public sealed class Bound
        {
            public string Section;
            public string Key;
            public ConfigEntryBase Entry;
        }

        private readonly ConfigFile _file;
        private readonly string _prefix;
        internal readonly List<Bound> Entries = new List<Bound>();

        internal ModuleConfig(ConfigFile file, string title)
        {
            _file = file;
            // E.g. title "Roof Swap" and section "General" end up in "[Roof Swap - General]".
            _prefix = title + " - ";
        }

        public ConfigFile File => _file;

        public string ConfigFilePath => _file.ConfigFilePath;

        /// <summary>
        /// Does nothing; the combined file is owned by the host plugin.
        /// </summary>
        public void Reload()
        {
        }

        public void Save()
        {
            _file.Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            section = Clean(section);
            key = Clean(key);
            var entry = _file.Bind(_prefix + section, key, defaultValue, configDescription);
            // A second Bind of the same name returns the same entry but adds no second record.
            if (!Entries.Any(b => b.Section == section && b.Key == key))
            {
                Entries.Add(new Bound { Section = section, Key = key, Entry = entry });
            }
            return entry;
        }

        // Sub-mod settings carry over anyway, so a name that would break the
        // file (ConfigFile.Bind throws on = and line breaks) just gets cleaned
        // instead of taking the whole mod down.
        private static readonly char[] Invalid = new char[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        /// <summary>
        /// Removes the forbidden characters rather than replacing them, e.g. "a=b" becomes "ab"; a
        /// name that is only such characters ends up empty.
        /// </summary>
        private static string Clean(string name)
        {
            if (name.IndexOfAny(Invalid) < 0)
            {
                return name;
            }
            string[] pieces = name.Split(Invalid, System.StringSplitOptions.None);
            return string.Join("", pieces).Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue,
                new ConfigDescription(description, null, System.Array.Empty<object>()));
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(definition.Section, definition.Key, defaultValue, configDescription);
        }

        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
        {
            // Adds the same prefix as Bind, so callers look up with the sub-mod's own section
            // names.
            return _file.TryGetEntry(new ConfigDefinition(_prefix + definition.Section, definition.Key), out entry);
        }
    }
}

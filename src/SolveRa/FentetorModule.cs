using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace SolveRa
{
    /// <summary>
    /// One module of a FentetorPlugin.
    /// </summary>
    public abstract partial class FentetorModule : MonoBehaviour
    {
        /// <summary>The GUID of the combined plugin that hosts the modules.</summary>
        public const string CoreGuid = "fentetor.valheim.building";

        internal FentetorPlugin Host;
        internal ModuleInfo Module;

        /// <summary>
        /// Logs through this module's own log source, so the warning carries the module's title.
        /// </summary>
        protected bool SwitchOffReplaced(string guid, string name) => OtherMods.SwitchOff(guid, name, Logger);

        ModuleConfig _config;
        ManualLogSource _logger;
        Harmony _harmony;

        internal ModuleConfig ConfigOrNull => _config;

        /// <summary>True the very first time the given point is passed, per module.</summary>
        protected bool FirstTime(string key) =>
            (Host ?? FentetorPlugin.StartingHost)?.FirstTime("#once:" + (Module ?? FentetorPlugin.StartingModule)?.Title + ":" + key) ?? false;

        /// <summary>
        /// Built on first use and cached. If it is read before Host and Module are set, the starting
        /// host and module are used and kept from then on. A standalone host passes no title, so
        /// sections get no prefix.
        /// </summary>
        protected ModuleConfig Config => _config ??=
            new ModuleConfig((Host ?? FentetorPlugin.StartingHost).Config, (Host ?? FentetorPlugin.StartingHost).IsStandalone ? null : (Module ?? FentetorPlugin.StartingModule).Title);

        protected ManualLogSource Logger => _logger ??= BepInEx.Logging.Logger.CreateLogSource("Fentetor's " + (Module ?? FentetorPlugin.StartingModule)?.Title);

        /// <summary>
        /// Each module gets its own Harmony id, the namespace in lower case plus a random 32-digit
        /// hex Guid (e.g. "stationrange.&lt;hex&gt;"). UnpatchSelf in Teardown therefore removes
        /// only this module's patches, and no two instances share an id.
        /// </summary>
        protected Harmony ModuleHarmony =>
            _harmony ??= new Harmony(GetType().Namespace?.ToLowerInvariant() + "." + Guid.NewGuid().ToString("N"));

        /// <summary>This module's own harmony, on its own instance: the modules can not step on each other's patches.</summary>
        protected Harmony PatchModule(Type type)
        {
            ModuleHarmony.PatchAll(type);
            return ModuleHarmony;
        }

        /// <summary>This module's own harmony over every patch class of the module's namespace (same assembly).</summary>
        protected Harmony PatchModuleNamespace()
        {
            var ns = GetType().Namespace;
            foreach (var type in AccessTools.GetTypesFromAssembly(GetType().Assembly))
            {
                // Takes the module's namespace and its sub-namespaces only. The "." check keeps
                // "StationRange" from also taking "StationRangeX". Types with no namespace are
                // taken only when the module has none either.
                if (type.Namespace != ns && (type.Namespace == null || ns == null || !type.Namespace.StartsWith(ns + ".")))
                    continue;
                ModuleHarmony.CreateClassProcessor(type).Patch();
            }
            return ModuleHarmony;
        }

        internal void Teardown()
        {
            // _harmony is null when the module never patched. A failed unpatch is only logged, so
            // the component is destroyed either way.
            try { _harmony?.UnpatchSelf(); }
            catch (Exception e) { Logger.LogWarning("Unpatch: " + e.Message); }
            Destroy(this);
        }
    }

    /// <summary>
    /// A module's view of the config: one BepInEx config file for all modules, each module's
    /// sections prefixed with "Title - ", and a list of the entries it bound.
    /// </summary>
    public sealed class ModuleConfig
    {
        public sealed class Bound { public string Section, Key; public ConfigEntryBase Entry; }

        readonly ConfigFile _file;
        readonly string _prefix;
        internal readonly System.Collections.Generic.List<Bound> Entries = new System.Collections.Generic.List<Bound>();

        internal ModuleConfig(ConfigFile file, string title)
        {
            _file = file;
            // A null title gives an empty prefix, which is what Standalone reports.
            _prefix = title == null ? "" : title + " - ";
        }

        public ConfigFile File => _file;
        internal bool Standalone => _prefix.Length == 0;

        /// <summary>The plugin's config file, for the few places that read it directly.</summary>
        public string ConfigFilePath => _file.ConfigFilePath;

        public void Reload() { }

        /// <summary>Characters that break a section or key in the config file; they are dropped silently.</summary>
        static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public void Save() => _file.Save();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            section = Clean(section);
            key = Clean(key);
            var entry = _file.Bind<T>(_prefix + section, key, defaultValue, configDescription);
            // A section and key bound twice is listed once, with the entry from the first bind.
            // The list holds the cleaned section without the module prefix.
            if (!Entries.Any(b => b.Section == section && b.Key == key))
                Entries.Add(new Bound { Section = section, Key = key, Entry = entry });
            return entry;
        }

        static string Clean(string name)
        {
            if (name.IndexOfAny(Invalid) < 0) return name;
            // Splitting on the invalid characters and joining drops them, e.g. "Range [m]" becomes
            // "Range m". The name is trimmed only when something was dropped.
            var parts = name.Split(Invalid);
            return string.Join("", parts).Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(definition.Section, definition.Key, defaultValue, configDescription);

        /// <summary>The entry behind a definition of this module's own sections.</summary>
        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry) =>
            _file.TryGetEntry(new ConfigDefinition(_prefix + definition.Section, definition.Key), out entry);
    }
}

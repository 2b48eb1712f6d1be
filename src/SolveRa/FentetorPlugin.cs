using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// Base class for the one plugin that holds the sub-mods. It has no game
    /// code of its own: it reads its settings file, turns sub-mods on and off,
    /// and keeps old settings working.
    /// </summary>
    public abstract class FentetorPlugin : BaseUnityPlugin
    {
        public const string ModulesSection = "0 - Sub-mods";

        internal static FentetorPlugin StartingHost;
        internal static ModuleInfo StartingModule;

        private readonly Dictionary<ModuleInfo, FentetorModule> _running = new Dictionary<ModuleInfo, FentetorModule>();
        private readonly Dictionary<ModuleInfo, ConfigEntry<bool>> _switches =
            new Dictionary<ModuleInfo, ConfigEntry<bool>>();
        /// <summary>
        /// Keys already handled, read from and written to MigratedFile: old GUIDs whose settings
        /// were copied, plus "#switches".
        /// </summary>
        private HashSet<string> _migrated;

        protected abstract ModuleInfo[] Modules { get; }

        /// <summary>A host of one module only; the combined plugin's modules keep their titles in their sections.</summary>
        protected internal virtual bool IsStandalone => false;

        private string MigratedFile =>
            Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".migrated.txt");

        // The names people see when a requirement is missing (the plugin
        // GUIDs are things like randyknapp.mods.epicloot).
        private static readonly Dictionary<string, string> RequirementNames =
            new Dictionary<string, string>
            {
                { "randyknapp.mods.epicloot", "Epic Loot" },
                { "com.jotunn.jotunn", "Jotunn" },
                { "ValheimLegends", "Valheim Legends" },
                { "vapok.mods.adventurebackpacks", "Adventure Backpacks" },
                { "MidnightsFX.StarLevelSystem", "Star Level System" },
                { "sosal.nordicrugs", "Nordic Rugs" },
                { "LuminairPrime.valheim.localcraftfromstorageprime", "Local Craft From Storage Prime" },
            };

        protected virtual void Awake()
        {
            // Every change to a setting is written to the file right away.
            Config.SaveOnConfigSet = true;
            // Writes the file once at start so it exists even before the first setting is bound.
            Config.Save();

            _migrated = File.Exists(MigratedFile)
                ? new HashSet<string>(File.ReadAllLines(MigratedFile).Select(l => l.Trim()).Where(l => l.Length > 0))
                : new HashSet<string>();

            // "#switches" is stored after the first run, so the old-file check below only ever
            // happens once per settings file.
            bool firstRun = !_migrated.Contains("#switches");
            var saved = ReadCfg(Config.ConfigFilePath);

            foreach (ModuleInfo module in Modules)
            {
                // Only logged below; Apply checks the requirements again itself before starting.
                List<string> missing = module.Requires.Where(r => !Chainloader.PluginInfos.ContainsKey(r)).ToList();
                string note = module.Requires.Length == 0
                    ? ""
                    : " Needs " + string.Join(" and ", module.Requires.Select(r => RequirementNames.TryGetValue(r, out string n) ? n : r)) + ".";
                var on = Config.Bind(ModulesSection, module.Title, module.DefaultOn,
                    module.Description + note);

                // Modules that default to on need no help; an off-by-default one is switched on
                // only if its old config file exists.
                if (firstRun && !module.DefaultOn && File.Exists(OldConfigPath(module)))
                {
                    // This sub-mod was never used before, but its old config
                    // file is here, so the player had it on.
                    on.Value = true;
                }
                // A renamed sub-mod's switch, saved under its old title, comes over once.
                foreach (string old in module.OldTitles)
                {
                    if (saved.TryGetValue(ModulesSection + "\n" + old, out string was) && bool.TryParse(was, out bool v) && FirstTime("#switch:" + old))
                    {
                        on.Value = v;
                    }
                }

                _switches[module] = on;
                ModuleInfo captured = module;
                // captured keeps this loop's module for the handler, so switching a setting later
                // starts or stops just that sub-mod.
                on.SettingChanged += (_, __) => Apply(captured);

                if (missing.Count > 0)
                {
                    Logger.LogInfo($"{module.Title}: off, needs {string.Join(", ", missing)}.");
                }
            }

            // Written after every switch is bound, so a crash halfway through retries the check
            // next launch.
            if (firstRun)
            {
                Remember("#switches");
            }

            // A separate pass, so every switch and handler exists before any sub-mod starts.
            foreach (ModuleInfo module in Modules)
            {
                Apply(module);
            }
        }

        // Plugins loaded after this one are only known here: a sub-mod whose
        // separate mod turned up is stopped again and reported.
        private void Start()
        {
            foreach (var pair in _running.ToList())
            {
                // A null entry is one whose AddComponent failed in StartModule; it is skipped.
                if (pair.Value == null)
                {
                    continue;
                }
                if (Chainloader.PluginInfos.ContainsKey(pair.Key.OldGuid))
                {
                    pair.Value.Teardown();
                    _running.Remove(pair.Key);
                    // The old GUID is removed from the migrated list, so settings are copied again
                    // once the separate mod is gone.
                    Forget(pair.Key.OldGuid);
                    ReportDuplicate(pair.Key);
                }
            }
            // Runs after every Awake-time binding, so entries bound by the sub-mods get their
            // places too.
            SettingOrder.Apply(Config);
            // Scripted launches (auto-host, the automation) never open the
            // title screen, so they don't get the popup either.
            if (!Application.isBatchMode)
            {
                StartCoroutine(ShowDuplicates());
            }
        }

        // Shared by the sub-mods (via ReportReplacedMod) and by duplicate
        // sub-mods, so both end up in the same popup. The list lives on the
        // AppDomain because every combined mod has its own copy of this
        // class, and a static field would keep each one's list to itself.
        private static List<string> Duplicates
        {
            get
            {
                // The stored list is reused when there is one, so all combined mods add to the
                // same list.
                if (!(AppDomain.CurrentDomain.GetData(DuplicatesKey) is List<string> list))
                {
                    list = new List<string>();
                    AppDomain.CurrentDomain.SetData(DuplicatesKey, list);
                }
                return list;
            }
        }

        private void ReportDuplicate(ModuleInfo module)
        {
            Logger.LogWarning(module.Title + ": not started, because the separate mod (" + module.OldGuid +
                              ") is installed too. Remove that one.");
            // Entries have the form "plugin name|title"; the name loses "Fentetor's " and
            // ShowDuplicates splits on the bar, so a bar in a title would cut it short.
            string entry = Info.Metadata.Name.Replace("Fentetor's ", "") + "|" + module.Title;
            if (!Duplicates.Contains(entry))
            {
                Duplicates.Add(entry);
            }
        }

        internal void ReportReplaced(string what)
        {
            string entry = Info.Metadata.Name.Replace("Fentetor's ", "") + "|" + what;
            if (!Duplicates.Contains(entry))
            {
                Duplicates.Add(entry);
            }
        }

        private const string DuplicatesKey = "fentetor.valheim.duplicates";
        private const string DuplicatesShownKey = "fentetor.valheim.duplicates.shown";

        private System.Collections.IEnumerator ShowDuplicates()
        {
            // Waits until the title screen and the popup system both exist, checking every half
            // second.
            while (FejdStartup.instance == null || !UnifiedPopup.IsAvailable())
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1f);
            // The shown flag is also on the AppDomain, so only the first combined mod to get here
            // pushes the popup, and only if something was reported.
            if (Duplicates.Count == 0 || AppDomain.CurrentDomain.GetData(DuplicatesShownKey) != null)
            {
                yield break;
            }
            AppDomain.CurrentDomain.SetData(DuplicatesShownKey, true);
            // One line per combined mod, e.g. "<b>Building Tweaks:</b> Roof Swap, Rug Lift".
            var lines = Duplicates
                .Select(d => d.Split('|'))
                .GroupBy(d => d[0])
                .Select(g => "<b>" + g.Key + ":</b> " + string.Join(", ", g.Select(d => d[1])));
            UnifiedPopup.Push(new WarningPopup("Mods installed twice",
                "These mods are installed twice: on their own and inside one of our combined mods.\n\n" +
                string.Join("\n", lines) +
                "\n\nThe copy in the combined mod stays off until you remove the separate ones in your mod manager (or make a new profile with Fentetor Modpack). Your settings are copied over.",
                () => UnifiedPopup.Pop(), false));
        }

        private static string OldConfigPath(ModuleInfo module)
        {
            return Path.Combine(Paths.ConfigPath, module.OldGuid + ".cfg");
        }

        private void Remember(string key)
        {
            // A key already present is neither written nor appended twice.
            if (!_migrated.Add(key))
            {
                return;
            }
            try
            {
                // Appended one line at a time; a failed write only loses the record, so the copy
                // runs again next launch.
                File.AppendAllText(MigratedFile, key + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not write " + MigratedFile + ": " + ex.Message);
            }
        }

        /// <summary>True the first time a key is asked, remembered across starts.</summary>
        internal bool FirstTime(string key)
        {
            if (_migrated.Contains(key))
            {
                return false;
            }
            Remember(key);
            return true;
        }

        private void Forget(string key)
        {
            if (!_migrated.Remove(key))
            {
                return;
            }
            try
            {
                // Removal rewrites the whole file from the set in memory.
                File.WriteAllLines(MigratedFile, _migrated.ToArray());
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not write " + MigratedFile + ": " + ex.Message);
            }
        }

        private void Apply(ModuleInfo module)
        {
            bool want = _switches[module].Value;
            _running.TryGetValue(module, out var running);

            if (want && running == null)
            {
                // A sub-mod missing a requirement stays off quietly, even with its switch on.
                if (module.Requires.Any(r => !Chainloader.PluginInfos.ContainsKey(r)))
                {
                    return;
                }
                // The same sub-mod installed twice (once on its own, once in
                // one of our combined mods) would patch everything twice.
                // The combined mod's copy stays off; the player is told so
                // they can remove the separate one.
                if (Chainloader.PluginInfos.ContainsKey(module.OldGuid))
                {
                    ReportDuplicate(module);
                    return;
                }
                // Only reached when the switch is on, nothing runs yet, all requirements are
                // loaded and the separate mod is not.
                StartModule(module);
            }
            else if (!want && running != null)
            {
                running.Teardown();
                _running.Remove(module);
                Logger.LogInfo($"{module.Title}: switched off.");
            }
        }

        private void StartModule(ModuleInfo module)
        {
            // Set before AddComponent because the module's Awake runs inside that call, before
            // Host and Module are assigned, and its Config and Logger look here for them.
            StartingHost = this;
            StartingModule = module;
            try
            {
                FentetorModule component = (FentetorModule)gameObject.AddComponent(module.Type);
                component.Host = this;
                component.Module = module;
                // Registered before migrating, so a failure during migration still leaves the
                // component counted as running.
                _running[module] = component;
                MigrateOldSettings(module, component);
                MigrateOldTitles(module, component);
            }
            catch (Exception ex)
            {
                Logger.LogError($"{module.Title} could not start: {ex}");
            }
            finally
            {
                // Cleared even on failure, so a later module never picks up this one's host or
                // title.
                StartingHost = null;
                StartingModule = null;
            }
            // Numbers the settings this sub-mod just bound.
            SettingOrder.Apply(Config);
        }

        private void MigrateOldSettings(ModuleInfo module, FentetorModule component)
        {
            // Old settings are copied at most once per GUID, so values changed after that are
            // never overwritten.
            if (_migrated.Contains(module.OldGuid))
            {
                return;
            }
            string path = OldConfigPath(module);
            // ConfigOrNull is null when the sub-mod bound nothing in Awake; the GUID is still
            // remembered then.
            if (File.Exists(path) && component.ConfigOrNull != null)
            {
                var saved = ReadCfg(path);
                int copied = 0;
                foreach (var entry in component.ConfigOrNull.Entries)
                {
                    // Looked up by section and key as bound, before the title prefix, which is how
                    // the old separate file named them.
                    if (saved.TryGetValue(entry.Section + "\n" + entry.Key, out string value))
                    {
                        try
                        {
                            // A value that fails to parse is logged and skipped; the rest are
                            // still copied.
                            entry.Entry.SetSerializedValue(value);
                            copied++;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning(module.Title + ": could not copy '" + entry.Key + "': " + ex.Message);
                        }
                    }
                }
                Logger.LogInfo($"{module.Title}: copied {copied} setting(s) from {Path.GetFileName(path)}.");
            }
            Remember(module.OldGuid);
        }

        // Values saved in "[<old title> - Section]" of this file come over to the sub-mod's entries once.
        private void MigrateOldTitles(ModuleInfo module, FentetorModule component)
        {
            var saved = ReadCfg(Config.ConfigFilePath);
            foreach (string old in module.OldTitles)
            {
                if (!FirstTime("#title:" + old) || component.ConfigOrNull == null)
                {
                    continue;
                }
                foreach (var entry in component.ConfigOrNull.Entries.Where(e => saved.ContainsKey(old + " - " + e.Section + "\n" + e.Key)))
                {
                    try { entry.Entry.SetSerializedValue(saved[old + " - " + entry.Section + "\n" + entry.Key]); }
                    catch (Exception ex) { Logger.LogWarning(module.Title + ": could not copy '" + entry.Key + "': " + ex.Message); }
                }
            }
        }

        private static Dictionary<string, string> ReadCfg(string path)
        {
            var result = new Dictionary<string, string>();
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#"))
                {
                    continue;
                }
                // A header like "[General]" sets the section for the lines below it.
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    section = l.Substring(1, l.Length - 2);
                    continue;
                }
                // Only " =" with a space before, the way BepInEx writes values; e.g. "Enabled = true"
                // gives key "Enabled", value "true", and a trimmed "Name =" an empty value. A repeated
                // key keeps the last value.
                int eq = l.IndexOf(" =", StringComparison.Ordinal);
                if (eq > 0)
                {
                    result[section + "\n" + l.Substring(0, eq).Trim()] = l.Substring(eq + 2).TrimStart();
                }
            }
            return result;
        }

        protected virtual void OnDestroy()
        {
            foreach (FentetorModule module in _running.Values.ToList())
            {
                module?.Teardown();
            }
            _running.Clear();
        }

        public bool IsRunning(Type moduleType)
        {
            // True only for a component that was actually created, not for a null entry.
            return _running.Any(p => p.Key.Type == moduleType && p.Value != null);
        }
    }
}

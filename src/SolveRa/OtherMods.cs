/*
 * Finds another loaded plugin by GUID and stops it. SwitchOff looks it up in the BepInEx
 * chainloader and calls Silence, which disables each MonoBehaviour of that plugin's assembly,
 * removes its Harmony patches and strips its config change handlers. The GUID is recorded once in
 * a list kept in AppDomain data, so every assembly reading the same key shares it. SweepAgain runs
 * Silence again over that list for whatever those plugins set up afterwards, and Names turns the
 * list into display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// When a module finds another plugin loaded next to it that does the same job, it switches
    /// that plugin off: its behaviours are stopped and disabled, its Harmony patches (bar ServerSync)
    /// are removed and its config change handlers unhooked; one warning in the log.
    /// Plugins of this assembly are never taken.
    /// </summary>
    internal static class OtherMods
    {
        /// <summary>
        /// Each string stored under this key is "guid|name", which Names and SweepAgain split at
        /// the first '|'.
        /// </summary>
        const string SwitchedKey = "fentetor.valheim.switchedoff";

        /// <summary>Shared through the AppDomain with every plugin (one list, not one per plugin).</summary>
        static List<string> Switched
        {
            get
            {
                // GetData gives null on first use, and `as` also gives null if the slot holds
                // another type; either way a new empty list is stored and returned.
                var list = AppDomain.CurrentDomain.GetData(SwitchedKey) as List<string>;
                if (list == null) AppDomain.CurrentDomain.SetData(SwitchedKey, list = new List<string>());
                return list;
            }
        }

        /// <summary>The names of the plugins switched off so far, sorted.</summary>
        internal static List<string> Names() =>
            Switched.Select(l => l.Substring(l.IndexOf('|') + 1)).Distinct().OrderBy(n => n).ToList();

        internal static bool SwitchOff(string guid, string name, ManualLogSource log)
        {
            // A plugin that isn't installed, or whose Instance is still null, is left alone, and
            // false tells the caller nothing was done.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null)
                return false;
            // The name falls back to the plugin's metadata name, then to the GUID itself.
            name = name ?? info.Metadata?.Name ?? guid;
            // Silence runs on every call, even for a GUID already recorded, so a repeat call also
            // catches what the plugin set up since.
            int removed = Silence(info.Instance);
            // Only the first switch-off of a GUID is recorded and logged, so the count in the
            // warning is that first pass's.
            if (!Switched.Any(l => l.StartsWith(guid + "|", StringComparison.Ordinal)))
            {
                Switched.Add(guid + "|" + name);
                log?.LogWarning($"{name} is installed too: switched it off ({removed} patches removed), ours does its job. You can remove it.");
            }
            return true;
        }

        /// <summary>Silences every plugin switched off so far once more, for what it set up later.</summary>
        internal static void SweepAgain()
        {
            foreach (var d in Switched.ToList())
            {
                // The GUID is the part before the first '|'.
                var g = d.Substring(0, d.IndexOf('|'));
                if (Chainloader.PluginInfos.TryGetValue(g, out var info) && info.Instance != null)
                    Silence(info.Instance);
            }
        }

        static int Silence(BaseUnityPlugin plugin)
        {
            var assembly = plugin.GetType().Assembly;
            // A plugin from this same assembly gets 0 at once, so the host's own modules are never
            // silenced.
            if (assembly == typeof(OtherMods).Assembly) return 0;
            int removed = 0;
            // An exception anywhere below ends this pass early, and removed then holds what was
            // taken up to that point.
            try
            {
                // FindObjectsInactive.Include also returns behaviours on inactive objects;
                // disabling a behaviour stops Unity calling its Update.
                foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (behaviour == null || behaviour.GetType().Assembly != assembly) continue;
                    behaviour.StopAllCoroutines();
                    behaviour.enabled = false;
                }
                if (plugin.enabled) plugin.enabled = false;

                // ToList takes a snapshot, because unpatching changes Harmony's set of patched
                // methods during the loop.
                foreach (var method in Harmony.GetAllPatchedMethods().ToList())
                {
                    var info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    // All five patch kinds are gathered into one list before any of them is
                    // removed.
                    foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Concat(info.ILManipulators).ToList())
                    {
                        var type = patch.PatchMethod?.DeclaringType;
                        if (type == null || type.Assembly != assembly) continue;
                        // Patches from a ServerSync namespace stay in place even when they come
                        // from that assembly.
                        if ((type.Namespace ?? "").StartsWith("ServerSync", StringComparison.Ordinal)) continue;
                        try
                        {
                            // A Harmony made with the patch's own owner id removes just this one
                            // patch; a failure skips it, and only successes add to removed.
                            new Harmony(patch.owner).Unpatch(method, patch.PatchMethod);
                            removed++;
                        }
                        catch (Exception) { }
                    }
                }
                // Handlers from that assembly come off the file's own SettingChanged and off every
                // entry's.
                Unhook(plugin.Config, assembly);
            }
            catch (Exception) { }
            return removed;
        }

        static void Unhook(ConfigFile config, Assembly assembly)
        {
            if (config == null) return;
            Strip(config, typeof(ConfigFile), assembly);
            foreach (var pair in config)
                Strip(pair.Value, pair.Value.GetType(), assembly);
        }

        static void Strip(object owner, Type type, Assembly assembly)
        {
            // A field-like event keeps its delegate in a private field of the same name, read here
            // by reflection; no field or no handlers ends the method.
            var field = type.GetField("SettingChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            if (owner == null || field == null || !(field.GetValue(owner) is Delegate handlers)) return;
            var kept = handlers.GetInvocationList()
                .Where(d => d.Method.DeclaringType == null || d.Method.DeclaringType.Assembly != assembly)
                .ToArray();
            // The field is rewritten only when something was dropped; Delegate.Combine of an empty
            // array gives null, which leaves the event with no handlers.
            if (kept.Length < handlers.GetInvocationList().Length)
                field.SetValue(owner, Delegate.Combine(kept));
        }
    }
}

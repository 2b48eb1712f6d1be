// Stand-in for BepInEx's Chainloader: the loaded plugins by GUID, and (stand-in only) Load/Reset doing BepInEx's loading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static GameObject _manager;
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Stand-in only. Loads the [BepInPlugin] classes of these assemblies: dependencies among them first,
        /// a plugin whose hard dependency is missing is skipped, each is registered in PluginInfos and then
        /// added to the shared manager object (its Awake runs there).
        /// </summary>
        public static void Load(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, Type>();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>(false);
                if (meta != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type)
                    && !PluginInfos.ContainsKey(meta.GUID))
                    found.TryAdd(meta.GUID, type);
            }

            // Depth first: every dependency found here goes before the plugin that names it.
            var ordered = new List<Type>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!found.TryGetValue(guid, out var type) || !seen.Add(guid)) return;
                foreach (var dep in type.GetCustomAttributes<BepInDependency>()) Visit(dep.DependencyGUID);
                ordered.Add(type);
            }
            foreach (var guid in found.Keys.ToList()) Visit(guid);

            foreach (var type in ordered)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>(false);
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it needs {string.Join(", ", missing)}");
                    continue;
                }
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                if (_manager == null)
                {
                    _manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(_manager);
                }
                try
                {
                    info.Instance = (BaseUnityPlugin)_manager.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {e}");
                }
            }
        }

        /// <summary>Stand-in only: forgets every loaded plugin and the manager object (between tests).</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            _manager = null;
        }
    }
}

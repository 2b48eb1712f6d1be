// Stand-in for BepInEx's plugin side: BaseUnityPlugin, the plugin attributes, PluginInfo, Paths and UnityInput.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The folder of the .cfg files. Stand-in only: set by the caller (tests, the example).</summary>
        public static string ConfigPath { get; set; }
    }

    /// <summary>The plugin's base: Info, Config (Paths.ConfigPath/GUID.cfg) and Logger, made on first use.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ConfigFile _config;
        private ManualLogSource _logger;

        public PluginInfo Info => _info ??= Find();

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata.Name);

        // The PluginInfo the Chainloader registered before adding this plugin; one of its own when added by hand.
        private PluginInfo Find()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>(false)
                ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            return Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)
                ? info
                : new PluginInfo { Metadata = metadata, Instance = this };
        }
    }

    /// <summary>Keyboard input as BepInEx hands it to plugins: the keys of UnityEngine.Input.</summary>
    public sealed class UnityInput
    {
        private UnityInput() { }

        public static UnityInput Current { get; } = new UnityInput();

        public bool GetKey(KeyCode key) => Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    }
}

// Stand-in for Jotunn's plugin and its attributes: the host's hard dependency, loaded by the start; it fires its managers' events when the game's ObjectDB and ZNetScene come up.
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";
        private static bool _patched;

        /// <summary>Each load starts the managers afresh (stand-in: a new game process); the game hooks go in once.</summary>
        private void Awake()
        {
            PrefabManager.Reset();
            PieceManager.Reset();
            if (_patched) return;
            _patched = true;
            var harmony = new Harmony(ModGuid);
            var up = new HarmonyMethod(AccessTools.Method(typeof(Main), nameof(GameUp)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: up);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: up);
        }

        /// <summary>Once both are up: the vanilla prefabs are there, then the custom pieces are registered.</summary>
        private static void GameUp()
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null) return;
            PrefabManager.VanillaPrefabsAvailable();
            PieceManager.Instance.RegisterPieces();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { VersionCheckOnly }
    public enum VersionStrictness { Minor }

    public enum AdminOnlyStrictness { Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

/// <summary>The settings manager's per-entry attributes, as Jotunn ships them.</summary>
public class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? IsAdminOnly;
}

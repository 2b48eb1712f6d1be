// Test helper: a fresh config folder and world per test, the plugin loaded as the start loads it.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "fentetor-tests", Guid.NewGuid().ToString("N"));
    protected string CfgPath => Path.Combine(ConfigDir, TelvoRo.Plugin.Guid + ".cfg");

    protected GameTest()
    {
        Directory.CreateDirectory(ConfigDir);
        Paths.ConfigPath = ConfigDir;
        Application.isBatchMode = true;
        foreach (var key in new[] { "fentetor.valheim.duplicates", "fentetor.valheim.duplicates.shown", "fentetor.valheim.switchedoff" })
            AppDomain.CurrentDomain.SetData(key, null);
    }

    /// <summary>Loads Jotunn and the plugin (and any extra plugin assemblies) through the stand-in Chainloader.</summary>
    protected TelvoRo.Plugin Start(params System.Reflection.Assembly[] more)
    {
        Chainloader.Load(new[] { typeof(Jotunn.Main).Assembly, typeof(TelvoRo.Plugin).Assembly }.Concat(more).ToArray());
        Frames.Run();
        return (TelvoRo.Plugin)Chainloader.PluginInfos[TelvoRo.Plugin.Guid].Instance;
    }

    public void Dispose()
    {
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t && t.parent == null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        Chainloader.Reset();
        try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
    }
}

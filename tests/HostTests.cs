/*
 * Tests the combined plugin host. Each test seeds config files or gate entries, loads the plugins,
 * then checks module components, config entries, postfixes on CraftingStation.Start and the
 * console text captured in Log. The plugins declared after this class hard-depend on gate GUIDs,
 * so a test picks which of them load by calling Gates before Start. TestHost is a second combined
 * mod, and Rival, OldStationRange and OldProbe play the part of other installed mods. Restart
 * tears the world down but keeps ConfigDir, so a test can check what a second load reads back from
 * the files the first one wrote.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SolveRa;
using UnityEngine;
using Xunit;

public class HostTests : GameTest, IDisposable
{
    /// <summary>The test plugins below load only where a test registers their gate (a hard dependency) first.</summary>
    internal const string Gate = "host.tests.gate.";
    /// <summary>
    /// Section that holds one on/off switch per module, in every combined plugin.
    /// </summary>
    const string S = FentetorPlugin.ModulesSection;
    /// <summary>
    /// Collects all console writes of the test, so Count can tally the host's messages.
    /// </summary>
    readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// Holds the real console writer so it can be put back after the test.
    /// </summary>
    readonly TextWriter Stdout = System.Console.Out;

    /// <summary>
    /// Runs after the GameTest constructor and before any Start, so every message from loading
    /// lands in Log.
    /// </summary>
    public HostTests() => System.Console.SetOut(Log);
    /// <summary>
    /// HostTests lists IDisposable again, so this explicit method is the one called through the
    /// interface. It restores the console first and then runs GameTest's teardown.
    /// </summary>
    void IDisposable.Dispose() { System.Console.SetOut(Stdout); Dispose(); }

    [Fact]
    public void StartBindsSwitchesAndRunsModules()
    {
        var host = Start();
        Assert.True(File.Exists(CfgPath));
        // Counts the switch entries in the modules section, one per module, and compares them with
        // the module components actually attached.
        var switches = host.Config.Keys.Where(k => k.Section == FentetorPlugin.ModulesSection).ToList();
        var running = host.GetComponents<FentetorModule>();
        // Every module runs but Stability Meter (off by default) and Rug Lift (Nordic Rugs is not loaded).
        Assert.Equal(switches.Count - 2, running.Length);
        // Each attached module must be enabled, and the host must also report it as running.
        Assert.All(running, m => Assert.True(m.enabled && host.IsRunning(m.GetType())));
    }

    /// <summary>
    /// Adds a PluginInfo under Gate plus the name, which satisfies the hard dependency of every
    /// test plugin declared with that gate. For example, Gates("old") lets both OldStationRange and
    /// OldProbe load.
    /// </summary>
    static void Gates(params string[] gates) { foreach (var g in gates) Chainloader.PluginInfos[Gate + g] = new PluginInfo(); }
    /// <summary>
    /// Passes this test assembly to Start so TestHost, Rival and the old plugins are candidates;
    /// each one still loads only if its gate was added first.
    /// </summary>
    TelvoRo.Plugin Load(params string[] gates) { Gates(gates); return Start(GetType().Assembly); }
    /// <summary>
    /// Simulates a game restart. It performs the same object teardown and Chainloader.Reset as
    /// GameTest.Dispose, but leaves ConfigDir in place, so .cfg and .migrated.txt files carry over
    /// into the new load.
    /// </summary>
    void Restart(params string[] gates)
    {
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t && t.parent == null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        Chainloader.Reset();
        Load(gates);
    }
    /// <summary>
    /// Valid only after a load that opened the "host" gate; otherwise the lookup in PluginInfos
    /// throws.
    /// </summary>
    static TestHost Tests => (TestHost)Chainloader.PluginInfos[TestHost.Guid].Instance;
    /// <summary>
    /// Returns null while the Probe module is switched off, because the component is then absent.
    /// </summary>
    static Probe Probe => Tests.GetComponent<Probe>();
    /// <summary>
    /// The type argument must match the type the entry was bound with, or the cast throws.
    /// </summary>
    static ConfigEntry<T> Entry<T>(BaseUnityPlugin p, string section, string key) => (ConfigEntry<T>)p.Config[new ConfigDefinition(section, key)];
    /// <summary>
    /// Returns an empty array when nothing patches CraftingStation.Start, because GetPatchInfo then
    /// gives null.
    /// </summary>
    static Type[] Postfixes() => Harmony.GetPatchInfo(AccessTools.Method(typeof(CraftingStation), "Start"))?.Postfixes.Select(p => p.PatchMethod.DeclaringType).ToArray() ?? [];
    /// <summary>
    /// Splitting on a string yields one more part than there are matches. For example, "a x b x"
    /// split on "x" gives 3 parts, so the count is 2.
    /// </summary>
    int Count(string text) => Log.ToString().Split(text).Length - 1;
    void Write(string file, string text) => File.WriteAllText(Path.Combine(ConfigDir, file), text);

    /// <summary>A station prefab in a waking ZNetScene, and one live station of it.</summary>
    static CraftingStation Bench(string name)
    {
        // The prefab stays inactive, so its CraftingStation never wakes or starts as a station of
        // its own.
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        var station = prefab.AddComponent<CraftingStation>();
        (station.m_name, station.m_rangeBuild, station.m_extraRangePerLevel) = (name, 20, 4);
        // The scene object is kept inactive while its prefab list is filled, so ZNetScene wakes
        // with the bench prefab already registered.
        var scene = new GameObject("scene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.Add(prefab);
        scene.SetActive(true);
        // A clone of an inactive prefab is inactive too, so it is activated to run its Start and
        // any postfixes on it.
        var live = UnityEngine.Object.Instantiate(prefab);
        live.SetActive(true);
        return live.GetComponent<CraftingStation>();
    }

    [Fact]
    public void SwitchesCarryDescriptionsAndRequirements()
    {
        var host = Load("host");
        Assert.StartsWith("A slider per crafting station", Entry<bool>(host, S, "Station Range").Description.Description);
        // A module whose required plugin is missing gets that requirement appended to its
        // description, gets no component, and is logged once.
        Assert.Equal("Rugs. Needs Nordic Rugs.", Entry<bool>(Tests, S, "Rugs").Description.Description);
        Assert.Null(Tests.GetComponent<Rugs>());
        Assert.Equal(1, Count("Rugs: off, needs sosal.nordicrugs."));
        // Meter is declared with enabledByDefault false, so a fresh config leaves its switch false
        // and no component is attached.
        Assert.False(Entry<bool>(Tests, S, "Meter").Value);
        Assert.Null(Tests.GetComponent<Meter>());
    }

    [Fact]
    public void SwitchingOffPutsTheGameBackAndOnStartsAgain()
    {
        var station = Bench("$host_switch");
        var host = Start();
        // Raising the slider from 20 to 40 also scales the per-level bonus by the same ratio: 4 ×
        // 40 / 20 = 8.
        Entry<float>(host, "Station Range - Stations", "$host_switch (m)").Value = 40;
        Assert.Equal((40f, 8f), (station.m_rangeBuild, station.m_extraRangePerLevel));
        var on = Entry<bool>(host, S, "Station Range");
        // Switching off must restore the base values, remove the module component and unpatch its
        // postfix.
        on.Value = false;
        Assert.Equal((20f, 4f), (station.m_rangeBuild, station.m_extraRangePerLevel));
        Assert.Null(host.GetComponent<StationRange.Plugin>());
        Assert.DoesNotContain(typeof(StationRange.Plugin), Postfixes());
        // Switching back on re-applies the stored slider value of 40.
        on.Value = true;
        Assert.NotNull(host.GetComponent<StationRange.Plugin>());
        Assert.Equal(40f, station.m_rangeBuild);
    }

    [Fact]
    public void OldSettingsAreCopiedOnce()
    {
        // Value holds a valid Int32, while Other holds text that cannot be read as an Int32.
        Write("host.tests.oldprobe.cfg", "[General]\n\n# Setting type: Int32\nValue = 7\nOther = many\n");
        // An empty file under Meter's old GUID is enough for the off-by-default Meter to be
        // started on this first load.
        Write("host.tests.oldmeter.cfg", "");
        Load("host");
        // Value is copied over as 7, while Other keeps its default of 1 and produces exactly one
        // warning.
        Assert.Equal((7, 1), (Probe.Value.Value, Probe.Other.Value));
        Assert.Equal(1, Count("Probe: could not copy 'Other'"));
        Assert.NotNull(Tests.GetComponent<Meter>());
        Probe.Value.Value = 9;
        Entry<bool>(Tests, S, "Meter").Value = false;
        // After the restart the old file is not copied again, so 9 survives, and the Meter switch
        // stays off even though the old file still exists.
        Restart("host");
        Assert.Equal(9, Probe.Value.Value);
        Assert.Null(Tests.GetComponent<Meter>());
        // The copied GUID is recorded in the host's migrated list, which is what stops the copy
        // from happening again.
        Assert.Contains("host.tests.oldprobe", File.ReadAllLines(Path.Combine(ConfigDir, TestHost.Guid + ".migrated.txt")));
    }

    [Fact]
    public void OldTitlesCarryTheSwitchAndValuesOnce()
    {
        // Writes a host config with the old switch section and an old "Old Probe - General"
        // section, both keyed by the module's former title.
        Write(TestHost.Guid + ".cfg", "[0 - Sub-mods]\nOld Probe = false\n\n[Old Probe - General]\nValue = 7\n");
        Load("host");
        var on = Entry<bool>(Tests, S, "Probe");
        // The old false switch is carried over to the renamed "Probe" switch.
        Assert.False(on.Value);
        // The old section's values reach the module once it is switched on.
        on.Value = true;
        Assert.Equal(7, Probe.Value.Value);
        Probe.Value.Value = 3;
        Restart("host");
        // After the restart, the current switch and value win over the old titles that remain in
        // the file.
        Assert.Equal((true, 3), (Entry<bool>(Tests, S, "Probe").Value, Probe.Value.Value));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void ModuleInstalledTwiceStaysOff(bool separateLoadedFirst)
    {
        Gates("old");
        // Covers both load orders: the separate mods loaded before the host, or loaded together
        // with it in one call.
        if (separateLoadedFirst) Chainloader.Load(GetType().Assembly);
        var host = Start(GetType().Assembly);
        Assert.Null(host.GetComponent<StationRange.Plugin>());
        Assert.Equal(1, Count("Station Range: not started, because the separate mod (fentetor.valheim.stationrange) is installed too."));
        // A module that was not started must not have its separate mod's GUID recorded as
        // migrated.
        Assert.DoesNotContain("fentetor.valheim.stationrange", File.ReadAllLines(Path.Combine(ConfigDir, TelvoRo.Plugin.Guid + ".migrated.txt")));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void TitleScreenListsModsInstalledTwice(bool batch)
    {
        // In batch mode the popup must be suppressed entirely.
        Application.isBatchMode = batch;
        // The popup queue is captured before loading so the test can inspect what the host
        // enqueues.
        var popups = new GameObject("title", typeof(FejdStartup), typeof(UnifiedPopup)).GetComponent<UnifiedPopup>().queue;
        Write("host.tests.oldmeter.cfg", "");
        // Opens every gate: the old separate mods, Rival and TestHost, so both combined mods have
        // modules installed twice.
        Load("old", "rival", "host");
        // Runs extra frames so the title-screen popup has time to be queued.
        Frames.Run(100);
        if (batch)
        {
            Assert.Empty(popups);
            return;
        }
        // Both combined mods share one popup, with a bold line per combined mod that lists its
        // affected modules.
        var popup = Assert.Single(popups);
        Assert.Equal("Mods installed twice", popup.header);
        Assert.Contains("\n<b>Test Tweaks:</b> Probe, Rival\n", popup.text);
        Assert.Contains("\n<b>Building Tweaks:</b> Station Range\n", popup.text);
    }

    [Fact]
    public void ReplacedModIsSwitchedOff()
    {
        var host = Load("rival", "host");
        var rival = (Rival)Chainloader.PluginInfos[Rival.Guid].Instance;
        // The replaced mod's component is disabled, while the host's own modules keep running.
        Assert.False(rival.enabled);
        Assert.True(host.GetComponent<StationRange.Plugin>().enabled);
        // Only Rival's own postfix is removed; the postfix of the ServerSync.Sync class stays
        // patched.
        Assert.DoesNotContain(typeof(Rival), Postfixes());
        Assert.Contains(typeof(ServerSync.Sync), Postfixes());
        Entry<int>(rival, "General", "Value").Value = 2;
        // Changes stays 0 after the change, so the handlers on both Config and the entry no longer
        // fire.
        Assert.Equal(0, rival.Changes);
        // Starting Meter runs Probe's Awake again, since Meter derives from Probe, yet the report
        // must still appear only once.
        Entry<bool>(Tests, S, "Meter").Value = true;
        Assert.Equal(1, Count("Rival is installed too: switched it off (1 patches removed)"));
        // Harmony patches are process-wide, so Rival's remaining patches are removed here to keep
        // them out of later tests.
        new Harmony(Rival.Guid).UnpatchAll(Rival.Guid);
    }

    static int? Order(ConfigEntryBase e)
    {
        // Single throws unless the entry carries exactly one ConfigurationManagerAttributes tag.
        var a = e.Description.Tags.Single(t => t.GetType().Name == "ConfigurationManagerAttributes");
        return (int?)a.GetType().GetField("Order").GetValue(a);
    }

    [Fact]
    public void SettingsAreOrderedAsBound()
    {
        var host = Load("host");
        // Orders count down from 1000 by binding position. The fifth entry keeps its explicit
        // Order 5, yet the sixth still gets 995, so the explicit value uses up its slot.
        Assert.Equal(new int?[] { 1000, 999, 998, 997, 5, 995 }, Tests.Config.Select(p => Order(p.Value)));
        var before = host.Config.Select(p => Order(p.Value)).ToList();
        Bench("$host_order");
        var slider = new ConfigDefinition("Station Range - Stations", "$host_order (m)");
        // A slider bound later, for a station that appears after loading, still gets 1000 minus
        // its position.
        Assert.Equal(1000 - host.Config.Keys.ToList().IndexOf(slider), Order(host.Config[slider]));
        // Binding the new slider must not renumber the entries that existed before it.
        Assert.Equal(before, host.Config.Select(p => Order(p.Value)).Take(before.Count));
    }

    [Fact]
    public void FirstTimeIsTrueOncePerModuleAndKey()
    {
        Load("host");
        Entry<bool>(Tests, S, "Meter").Value = true;
        // FirstTime is true only on the first call per key in a module: Probe's second call with
        // "tip" is false, while Meter has its own key space.
        Assert.Equal((true, false, true), (Probe.First, Probe.Again, Tests.GetComponent<Meter>().First));
        Restart("host");
        // After the restart the key is already recorded, so the first call returns false.
        Assert.False(Probe.First);
    }

    [Fact]
    public void IsRunningTellsWhichModulesRun()
    {
        var host = Load("host");
        Assert.True(host.IsRunning(typeof(StationRange.Plugin)));
        Assert.False(Tests.IsRunning(typeof(Rugs)));
        Entry<bool>(host, S, "Station Range").Value = false;
        Assert.False(host.IsRunning(typeof(StationRange.Plugin)));
    }

    [Fact]
    public void StoreIsBlockedOnlyOnFlaggedChests()
    {
        Start();
        Container Chest(bool view, bool valid = true)
        {
            // The flag is set only around AddComponent so that this view's Awake skips
            // initialization, leaving it without a valid ZDO. It is then cleared so later views
            // set up normally.
            ZNetView.m_forceDisableInit = !valid;
            var go = new GameObject("chest");
            if (view) go.AddComponent<ZNetView>();
            ZNetView.m_forceDisableInit = false;
            return go.AddComponent<Container>();
        }
        var flagged = Chest(true);
        // Only this chest carries the NoStore flag in its ZDO.
        flagged.GetComponent<ZNetView>().GetZDO().Set(ChestFlags.NoStore, true);
        Assert.True(ChestFlags.StoreBlocked(flagged));
        // Store is blocked only for a flagged ZDO; an unflagged chest, an uninitialized view, a
        // chest without a view and null all give false.
        Assert.False(ChestFlags.StoreBlocked(Chest(true)));
        Assert.False(ChestFlags.StoreBlocked(Chest(true, false)));
        Assert.False(ChestFlags.StoreBlocked(Chest(false)));
        Assert.False(ChestFlags.StoreBlocked(null));
    }
}

/// <summary>A second combined mod of three probe modules: a renamed one, one off by default, one needing Nordic Rugs.</summary>
[BepInPlugin(Guid, "Fentetor's Test Tweaks", "1.0.0"), BepInDependency(HostTests.Gate + "host")]
[BepInDependency(Rival.Guid, BepInDependency.DependencyFlags.SoftDependency), BepInDependency(OldProbe.Guid, BepInDependency.DependencyFlags.SoftDependency)]
public class TestHost : FentetorPlugin
{
    /// <summary>
    /// Also the file name of TestHost's config and the prefix of its migrated list.
    /// </summary>
    public const string Guid = "host.tests.tweaks";
    /// <summary>
    /// Three modules: Probe with an old GUID and an old title to migrate from, Meter off by
    /// default, and Rugs needing a plugin that the tests never load.
    /// </summary>
    protected override ModuleInfo[] Modules { get; } =
    {
        new ModuleInfo(typeof(Probe), "Probe", OldProbe.Guid, "A probe.", oldTitles: "Old Probe"),
        new ModuleInfo(typeof(Meter), "Meter", "host.tests.oldmeter", "A meter.", enabledByDefault: false),
        new ModuleInfo(typeof(Rugs), "Rugs", "host.tests.oldrugs", "Rugs.", new[] { "sosal.nordicrugs" }),
    };
}

/// <summary>
/// Awake binds three entries: one plain, one with an explicit Order and one with an empty
/// attributes tag to be numbered. It calls FirstTime twice with the same key and asks the host to
/// switch Rival off, reporting only when that call returns true. Meter and Rugs inherit all of it,
/// so each has its own copy of this behavior.
/// </summary>
public class Probe : FentetorModule
{
    public ConfigEntry<int> Value, Other;
    public bool First, Again;

    void Awake()
    {
        Value = Config.Bind("General", "Value", 1, "A value.");
        Other = Config.Bind("General", "Other", 1, new ConfigDescription("Placed.", null, new ConfigurationManagerAttributes { Order = 5 }));
        Config.Bind("General", "Third", 1, new ConfigDescription("Numbered.", null, new ConfigurationManagerAttributes()));
        (First, Again) = (FirstTime("tip"), FirstTime("tip"));
        if (SwitchOffReplaced(Rival.Guid, null)) ReportReplacedMod("Rival");
    }
}

public class Meter : Probe { }
public class Rugs : Probe { }

/// <summary>Another mod doing a module's job: a patch, a ServerSync patch, config handlers.</summary>
[BepInPlugin(Guid, "Rival", "1.0.0"), BepInDependency(HostTests.Gate + "rival")]
public class Rival : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony id under which both of its patch classes are applied.
    /// </summary>
    public const string Guid = "host.tests.rival";
    /// <summary>
    /// Rises on any SettingChanged from either handler; staying at 0 shows the handlers were
    /// detached.
    /// </summary>
    public int Changes;

    void Awake()
    {
        // Both patches are applied under the same id, but only the postfix of Rival itself may be
        // removed when Rival is switched off.
        new Harmony(Guid).PatchAll(typeof(Rival));
        new Harmony(Guid).PatchAll(typeof(ServerSync.Sync));
        Config.SettingChanged += (_, _) => Changes++;
        Config.Bind("General", "Value", 1).SettingChanged += (_, _) => Changes++;
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Start)), HarmonyPostfix]
    static void Started() { }
}

/// <summary>The separate mods of Station Range and Probe, installed next to the combined ones.</summary>
[BepInPlugin("fentetor.valheim.stationrange", "Station Range", "1.0.0"), BepInDependency(HostTests.Gate + "old")]
public class OldStationRange : BaseUnityPlugin { }

/// <summary>
/// The GUID matches the old config file name that the Probe module migrates from.
/// </summary>
[BepInPlugin(Guid, "Probe", "1.0.0"), BepInDependency(HostTests.Gate + "old")]
public class OldProbe : BaseUnityPlugin
{
    public const string Guid = "host.tests.oldprobe";
}

namespace ServerSync
{
    /// <summary>
    /// Sits in the ServerSync namespace; its postfix must survive switching off the mod that
    /// applied it.
    /// </summary>
    public static class Sync
    {
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Start)), HarmonyPostfix]
        static void Started() { }
    }
}

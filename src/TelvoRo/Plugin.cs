/*
 * Declares the combined building plugin: its BepInEx identity, its load-order and network
 * requirements, and the modules it hosts, handed to the FentetorPlugin base class through the
 * overridden Modules property. Each module is given by a type, a title, a module GUID and a
 * one-line description, and some add extra arguments.
 */
using BepInEx;
using SolveRa;
using Jotunn.Utils;

namespace TelvoRo
{
    /// <summary>
    /// Jotunn is a hard dependency, so BepInEx won't load this plugin without it. The seven soft
    /// dependencies only set load order: an installed one is loaded first, and OtherMods.SwitchOff,
    /// which does nothing while a plugin's Instance is still null, can then find it.
    /// NetworkCompatibility makes Jotunn compare versions when client and server both have this
    /// plugin, requiring the same major and minor number.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("sosal.nordicrugs", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class Plugin : FentetorPlugin
    {
        /// <summary>
        /// The same string as FentetorModule.CoreGuid, which is described there as the GUID of the
        /// combined plugin; changing one without the other leaves them different.
        /// </summary>
        public const string Guid = "fentetor.valheim.building";
        /// <summary>
        /// Shown in BepInEx's plugin list and log.
        /// </summary>
        public const string Name = "Fentetor's Building Tweaks";
        /// <summary>
        /// Under the Minor strictness above, 1.0.36 to 1.0.37 still matches the other side, while
        /// 1.0 to 1.1 makes client and server mismatch.
        /// </summary>
        public const string Version = "1.0.36";

        /// <summary>
        /// Twenty-two modules. FentetorModule builds on a module's title: config sections become
        /// "Title - Section" unless the host is standalone, the log source is "Fentetor's Title",
        /// and FirstTime keys read "#once:Title:key", so renaming "Station Range" moves its
        /// settings to new sections. Titles need not match type names, as Terrain Tools does not.
        /// Wood Swap's GUID string and oldTitles both carry the Roof Swap wording. Three entries
        /// pass GUID arrays, Rug Lift adding sosal.nordicrugs to Jotunn's; three pass oldTitles;
        /// only Stability Meter passes enabledByDefault: false.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } =
        {
            new ModuleInfo(typeof(BuildRestrictions.Plugin), "Build Restrictions", "fentetor.valheim.buildrestrictions",
                "Choose which building rules apply, set by the host for everyone.", new[] { Jotunn.Main.ModGuid }),
            new ModuleInfo(typeof(StationRange.Plugin), "Station Range", "fentetor.valheim.stationrange",
                "A slider per crafting station for its build range (workbench, forge, stonecutter, ...); the default is the game's own range."),
            new ModuleInfo(typeof(ComfortRange.Plugin), "Comfort Range", "fentetor.valheim.comfortrange",
                "A slider per comfort group (fires, beds, banners, chairs, tables, rugs, ...) for how far away its pieces still count for comfort; 100% is the game's own 10 m."),
            new ModuleInfo(typeof(StationExtensionRange.Plugin), "Station Extension Range", "fentetor.valheim.stationextensionrange",
                "Station upgrades connect from further away and can stand next to each other."),
            new ModuleInfo(typeof(SnowUnderRoofs.Plugin), "Snow Under Roofs", "fentetor.valheim.snowunderroofs",
                "No snow on beams, floors and walls where a roof is above them (also where a roof passes through); a beam half outside keeps snow outside. On floors over deep snow: no snow clouds or wading slow."),
            new ModuleInfo(typeof(SnowToggle.Plugin), "Snow Toggle", "fentetor.valheim.snowtoggle",
                "Hide the snow on your roofs (or on every building piece) in the Deep North with one setting or key; only the look, switched back the snow is there as it was."),
            new ModuleInfo(typeof(NoWeatherDamage.Plugin), "No Weather Damage", "fentetor.valheim.noweatherdamage",
                "No rain damage on your buildings, and docks don't rot in water."),
            new ModuleInfo(typeof(RepairNearby.Plugin), "Repair Nearby", "fentetor.valheim.repairnearby",
                "Press Keypad + to repair every damaged building piece around you."),
            new ModuleInfo(typeof(WoodSwap.Plugin), "Wood Swap", "fentetor.valheim.roofswap",
                "Turn any wooden piece, or a whole building, into another wood (8 woods; thatch to shingles too), on the same snap points.",
                oldTitles: "Roof Swap"),
            new ModuleInfo(typeof(BuildMaterials.Plugin), "Build Materials", "fentetor.valheim.buildmaterials",
                "A hammer tool: click a building to see every material it costs, what you have (inventory and nearby chests) and what is missing."),
            new ModuleInfo(typeof(Schematics.Plugin), "Schematics", "fentetor.valheim.schematics",
                "A hammer tool: your saved schematics (from Ultimate Builder) with their pictures, and what each costs, what you have and what is missing."),
            new ModuleInfo(typeof(StabilityMeter.Plugin), "Stability Meter", "fentetor.valheim.stabilitymeter",
                "While the hammer is out, shows below the crosshair how stable the piece you aim at will end up, and warns when it will collapse.",
                enabledByDefault: false),
            new ModuleInfo(typeof(ChestSnapping.Plugin), "Extra Snap Points", "fentetor.valheim.chestsnapping",
                "Chests, rugs, fermenters, furniture, machines, portals, ballistas and standing lights snap to their own kind and onto floor tiles (flush with a tile edge, centred; a 4x4 floor counts as four 2x2 tiles), hanging braziers under them, sconces and lanterns onto beams; Q / E pick the point.",
                oldTitles: "Chest Snapping"),
            new ModuleInfo(typeof(RugLift.Plugin), "Rug Lift", "fentetor.valheim.ruglift",
                "Nordic Rugs stop clipping into stone floors, can hang on walls and come in 2x and 3x sizes.",
                new[] { Jotunn.Main.ModGuid, "sosal.nordicrugs" }),
            new ModuleInfo(typeof(SafePortals.Plugin), "Safe Portals", "fentetor.valheim.safeportals",
                "Enemies stop going for your portals: in vanilla every portal is a priority target."),
            new ModuleInfo(typeof(SpawnFreeRange.Plugin), "Spawn-Free Range", "fentetor.valheim.spawnfreerange",
                "Workbenches, campfires and portals keep enemies from spawning twice as far away (a slider per kind)."),
            new ModuleInfo(typeof(DismantleVehicles.Plugin), "Dismantle Vehicles", "fentetor.valheim.dismantlevehicles",
                "The hammer can take apart your ships, carts, battering ram and catapult: all materials back, cargo drops out."),
            new ModuleInfo(typeof(LevelStrength.Plugin), "Terrain Tools", "fentetor.valheim.levelstrength",
                "Hoe and cultivator tools: any size (Left Shift + mouse wheel), square mode (G), a steady outline of exactly what changes, new Smooth, Slope, Raise, Lower and Reset pieces, Level ground that flattens the whole area, and more than 8 m of height.",
                new[] { Jotunn.Main.ModGuid }, oldTitles: "Level Strength"),
            new ModuleInfo(typeof(QuickRotate.Plugin), "Quick Rotate", "fentetor.valheim.quickrotate",
                "R turns the piece you are placing by 90 degrees (45 or 180 in the settings), Shift + R the other way."),
            new ModuleInfo(typeof(BuildMenuMemory.Plugin), "Build Menu Memory", "fentetor.valheim.buildmenumemory",
                "The build menu remembers the open folder of every tab (your own Favorites folders too) and the last tab of every tool, also after a restart."),
            new ModuleInfo(typeof(BeamFit.Plugin), "Beam Fit", "fentetor.valheim.beamfit",
                "Ashwood beams set into a Grausten wall show evenly on both sides of it, instead of half hidden or flickering."),
            new ModuleInfo(typeof(BuildCamera.Plugin), "Build Camera", "fentetor.valheim.buildcamera",
                "With the hammer, hoe or cultivator at a workbench, H lets the camera fly free to build from anywhere around it; flashlight, mist clearing and pickup included."),
        };
    }
}

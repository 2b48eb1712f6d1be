using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using SolveRa;
using StationExtensionRange;
using NoWeatherDamage;
using RepairNearby;
using RoofSwap;
using RugLift;
using SafePortals;
using SpawnFreeRange;
using DismantleVehicles;
using LevelStrength;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelvoRo
{
    /// <summary>
    /// Fentetor's Building Tweaks. One plugin that runs all of the separate
    /// building plugins inside it: each one is switched in the settings
    /// screen and can be turned off there without touching anything else.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("sosal.nordicrugs", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class Plugin : FentetorPlugin
    {
        /// <summary>
        /// Also the name of the settings file and of the migrated-keys file next to it.
        /// </summary>
        public const string Guid = "fentetor.valheim.building";
        public const string Name = "Fentetor's Building Tweaks";
        public const string Version = "1.0.4";

        /// <summary>
        /// Their order here is the order the sub-mods are switched, started and listed. Each third
        /// argument is that sub-mod's separate GUID: a loaded plugin with it keeps the copy here
        /// off, and a .cfg file with that name is where old settings are copied from.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } =
        {
            new ModuleInfo(typeof(BuildRestrictions.Plugin), "Build Restrictions", "fentetor.valheim.buildrestrictions",
                "Choose which building rules apply, set by the host for everyone.",
                new[] { "com.jotunn.jotunn" }),
            new ModuleInfo(typeof(StationExtensionRange.Plugin), "Station Extension Range", "fentetor.valheim.stationextensionrange",
                "Station upgrades connect from further away and can stand next to each other."),
            new ModuleInfo(typeof(NoWeatherDamage.Plugin), "No Weather Damage", "fentetor.valheim.noweatherdamage",
                "No rain damage on your buildings, and docks don't rot in water."),
            new ModuleInfo(typeof(RepairNearby.Plugin), "Repair Nearby", "fentetor.valheim.repairnearby",
                "Press Keypad + to repair every damaged building piece around you."),
            new ModuleInfo(typeof(RoofSwap.Plugin), "Roof Swap", "fentetor.valheim.roofswap",
                "Swap thatch roofs to darkwood shingles in one click.",
                new[] { "com.jotunn.jotunn" }),
            new ModuleInfo(typeof(RugLift.Plugin), "Rug Lift", "fentetor.valheim.ruglift",
                "Nordic Rugs stop clipping into stone floors, and can hang on walls."
                , new[] { "com.jotunn.jotunn", "sosal.nordicrugs" }),
            new ModuleInfo(typeof(SafePortals.Plugin), "Safe Portals", "fentetor.valheim.safeportals",
                "Enemies stop going for your portals: in vanilla every portal is a priority target."),
            new ModuleInfo(typeof(SpawnFreeRange.Plugin), "Spawn-Free Range", "fentetor.valheim.spawnfreerange",
                "Workbenches, campfires and portals keep enemies from spawning twice as far away (a slider per kind)."),
            new ModuleInfo(typeof(DismantleVehicles.Plugin), "Dismantle Vehicles", "fentetor.valheim.dismantlevehicles",
                "The hammer can take apart your ships, carts, battering ram and catapult: all materials back, cargo drops out."),
            new ModuleInfo(typeof(LevelStrength.Plugin), "Level Strength", "fentetor.valheim.levelstrength",
                "Makes the hoe's Level ground actually flatten the whole area.",
                new[] { "com.jotunn.jotunn" }),
        };

    }
}

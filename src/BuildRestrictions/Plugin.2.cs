using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.IO;
using UnityEngine;

namespace BuildRestrictions
{
    // Host controls: clients simply adopt it.
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.buildrestrictions";
        public const string Name = "Fentetor's Build Restrictions";
        public const string Version = "1.0.1";

        private static ConfigEntry<bool> _all = null!;
        private static ConfigEntry<bool> _invalid = null!;
        private static ConfigEntry<bool> _blockedByPlayer = null!;
        private static ConfigEntry<bool> _noBuildZone = null!;
        private static ConfigEntry<bool> _space = null!;
        private static ConfigEntry<bool> _teleport = null!;
        private static ConfigEntry<bool> _missingExtensionStation = null!;
        private static ConfigEntry<bool> _missingStation = null!;
        private static ConfigEntry<bool> _biome = null!;
        private static ConfigEntry<bool> _cultivated = null!;
        private static ConfigEntry<bool> _dirt = null!;
        private static ConfigEntry<bool> _dungeon = null!;
        /// <summary>
        /// One hidden station stands in for every missing station, created once on demand.
        /// </summary>
        private static CraftingStation? _anyStation;

        private static readonly AccessTools.FieldRef<Player, GameObject?> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject?>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly Action<Player, bool> SetGhostValid =
            AccessTools.MethodDelegate<Action<Player, bool>>(AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));

        private void MigrateConfig()
        {
            string oldConfigPath = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldConfigPath))
            {
                return;
            }
            File.Copy(oldConfigPath, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            // The master switch overrides each rule through On, so a single rule can't be left on
            // while the master is on.
            _all = Rule("Ignore all restrictions", false, "Turns every rule below off at once.");
            _invalid = Rule("Ignore invalid placement", true, "Place pieces where the game says \"Invalid placement\", e.g. a campfire on a wooden floor, ground-only pieces on floors, or pieces on steep slopes.");
            _blockedByPlayer = Rule("Ignore player in the way", false, "Build even when a player is standing where the piece goes.");
            _noBuildZone = Rule("Ignore no-build zones", false, "Build in protected places like the trader's camp and boss altars.");
            _space = Rule("Ignore space needed", false, "Build pieces that need free space around them (like beds and portals) in tight spots.");
            // MissingStation has no case in Ignored; that rule works through the HaveStation
            // postfix instead.
            _teleport = Rule("Ignore teleport areas", false, "Place pieces that are normally only allowed in special teleport areas anywhere (rarely matters).");
            _missingExtensionStation = Rule("Ignore extension without station", false, "Build station upgrades (chopping block, tanning rack, forge bellows, ...) without their crafting station nearby.");
            _missingStation = Rule("Ignore missing workbench", false, "Build without a workbench (or the other station a piece needs) nearby.");
            _biome = Rule("Ignore biome restrictions", false, "Build pieces that are limited to certain biomes anywhere.");
            _cultivated = Rule("Ignore cultivated ground", false, "Plant crops and saplings without cultivated ground.");
            _dirt = Rule("Ignore dirt requirement", false, "Place pieces that need dirt or grass on any ground.");
            _dungeon = Rule("Ignore dungeon restrictions", true, "Build inside dungeons, crypts and other places where building is normally blocked.");

            PatchModule(typeof(Plugin));
        }

        private ConfigEntry<bool> Rule(string name, bool value, string description)
        {
            return Config.Bind("Restrictions", name, value, new ConfigDescription(
                description + " Set by the host, the same for everyone.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static bool On(ConfigEntry<bool> rule)
        {
            return _all.Value || rule.Value;
        }

        private static bool Ignored(Player.PlacementStatus status) => status switch
        {
            Player.PlacementStatus.Invalid => On(_invalid),
            Player.PlacementStatus.BlockedbyPlayer => On(_blockedByPlayer),
            Player.PlacementStatus.NoBuildZone => On(_noBuildZone),
            Player.PlacementStatus.MoreSpace => On(_space),
            Player.PlacementStatus.NoTeleportArea => On(_teleport),
            Player.PlacementStatus.ExtensionMissingStation => On(_missingExtensionStation),
            Player.PlacementStatus.WrongBiome => On(_biome),
            Player.PlacementStatus.NeedCultivated => On(_cultivated),
            Player.PlacementStatus.NeedDirt => On(_dirt),
            Player.PlacementStatus.NotInDungeon => On(_dungeon),
            _ => false,
        };

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        private static void UpdatePlacementGhost(Player __instance)
        {
            if (Ghost(__instance) == null)
            {
                return; // no ghost, nothing to free.
            }
            Player.PlacementStatus status = Status(__instance);
            // The check runs after the game has set the status, so a valid status is never
            // touched.
            if (status == Player.PlacementStatus.Valid || !Ignored(status))
            {
                return;
            }
            // Flip the ghost back to valid so it can be placed.
            Status(__instance) = Player.PlacementStatus.Valid;
            // The status field alone leaves the ghost drawn as invalid; this also refreshes its
            // look.
            SetGhostValid(__instance, true);
        }

        [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
        [HarmonyPostfix]
        private static void NoBuildLocation(ref bool __result)
        {
            // This lets a no-build zone pass checks made outside the placement ghost, such as at
            // the moment of building.
            if (__result && On(_noBuildZone))
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
        [HarmonyPostfix]
        private static void HaveStation(ref CraftingStation? __result)
        {
            if (__result == null && On(_missingStation))
            {
                if (_anyStation == null)
                {
                    // The object is kept across scene loads so the cached station isn't destroyed
                    // and left as a dead reference.
                    GameObject go = new GameObject("BuildRestrictions_AnyStation");
                    go.SetActive(false); // inactive, so the station never wakes up
                    DontDestroyOnLoad(go);
                    _anyStation = go.AddComponent<CraftingStation>();
                }
                __result = _anyStation;
            }
        }

    }
}

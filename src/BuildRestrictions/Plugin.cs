/*
 * Lets the host switch off single building rules through admin-only config entries, with one
 * switch that turns them all off. After the game judges the placement ghost, a postfix sets the
 * stored status to Valid and shows the ghost as valid when its red status belongs to a rule that
 * is switched off. Two more postfixes work at the source: the no-build location check reports
 * false, and the station lookup returns a hidden placeholder station when none is in range. Awake
 * migrates an older config file before any rule is bound.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace BuildRestrictions
{
    // Lets the host switch off single building placement rules. A placement ghost that is
    // red only for an ignored reason turns green, so the piece can be placed.
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : SolveRa.FentetorModule
    {
        public const string Guid = "fentetor.valheim.buildrestrictions";
        public const string Name = "Fentetor's Build Restrictions";
        public const string Version = "1.0.1";

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        /// <summary>
        /// Bound once to the private SetPlacementGhostValid, so the call costs no reflection later.
        /// </summary>
        private static readonly System.Action<Player, bool> SetGhostValid =
            AccessTools.MethodDelegate<System.Action<Player, bool>>(AccessTools.Method(typeof(Player),
                "SetPlacementGhostValid"));

        private static ConfigEntry<bool> _all;
        private static ConfigEntry<bool> _invalid;
        private static ConfigEntry<bool> _blockedByPlayer;
        private static ConfigEntry<bool> _noBuildZone;
        private static ConfigEntry<bool> _space;
        private static ConfigEntry<bool> _teleport;
        private static ConfigEntry<bool> _missingExtensionStation;
        private static ConfigEntry<bool> _missingStation;
        private static ConfigEntry<bool> _biome;
        private static ConfigEntry<bool> _cultivated;
        private static ConfigEntry<bool> _dirt;
        private static ConfigEntry<bool> _dungeon;
        /// <summary>
        /// Made on first need and reused after that.
        /// </summary>
        private static CraftingStation _anyStation;

        // Keeps a config from the mod's earlier name working after the update.
        private void MigrateConfig()
        {
            // The old file name differs only in its prefix: "fentetor.valheim.buildrestrictions"
            // becomes "welravan.valheim.buildrestrictions.cfg".
            string old = System.IO.Path.Combine(Paths.ConfigPath,
                Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // Copies only when the new file is missing and the old one exists, so an existing
            // config is never overwritten.
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(old))
            {
                return;
            }
            System.IO.File.Copy(old, Config.ConfigFilePath);
            // Reloading before the Rule calls in Awake lets Bind pick up the copied values.
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();

            // Every rule defaults to off except invalid placement and dungeons.
            _all = Rule("Ignore all restrictions", false, "Turns every rule below off at once.");
            _invalid = Rule("Ignore invalid placement", true,
                "Place pieces where the game says \"Invalid placement\", e.g. a campfire on a wooden floor, ground-only pieces on floors, or pieces on steep slopes.");
            _blockedByPlayer = Rule("Ignore player in the way", false,
                "Build even when a player is standing where the piece goes.");
            _noBuildZone = Rule("Ignore no-build zones", false,
                "Build in protected places like the trader's camp and boss altars.");
            _space = Rule("Ignore space needed", false,
                "Build pieces that need free space around them (like beds and portals) in tight spots.");
            _teleport = Rule("Ignore teleport areas", false,
                "Place pieces that are normally only allowed in special teleport areas anywhere (rarely matters).");
            _missingExtensionStation = Rule("Ignore extension without station", false,
                "Build station upgrades (chopping block, tanning rack, forge bellows, ...) without their crafting station nearby.");
            _missingStation = Rule("Ignore missing workbench", false,
                "Build without a workbench (or the other station a piece needs) nearby.");
            _biome = Rule("Ignore biome restrictions", false,
                "Build pieces that are limited to certain biomes anywhere.");
            _cultivated = Rule("Ignore cultivated ground", false,
                "Plant crops and saplings without cultivated ground.");
            _dirt = Rule("Ignore dirt requirement", false,
                "Place pieces that need dirt or grass on any ground.");
            _dungeon = Rule("Ignore dungeon restrictions", true,
                "Build inside dungeons, crypts and other places where building is normally blocked.");

            PatchModule(typeof(Plugin));
        }

        private ConfigEntry<bool> Rule(string name, bool value, string description)
        {
            // Each rule is marked admin only, and its description gets a note that the host sets
            // it.
            return Config.Bind("Restrictions", name, value, new ConfigDescription(
                description + " Set by the host, the same for everyone.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static bool On(ConfigEntry<bool> rule)
        {
            // With the master switch on, every case in Ignored returns true.
            return _all.Value || rule.Value;
        }

        // Whether a red placement status is one the config ignores; anything else stays red.
        private static bool Ignored(Player.PlacementStatus status)
        {
            // Missing workbench has no case here; that rule works through HaveStation instead.
            switch (status)
            {
                case Player.PlacementStatus.Invalid: return On(_invalid);
                case Player.PlacementStatus.BlockedbyPlayer: return On(_blockedByPlayer);
                case Player.PlacementStatus.NoBuildZone: return On(_noBuildZone);
                case Player.PlacementStatus.MoreSpace: return On(_space);
                case Player.PlacementStatus.NoTeleportArea: return On(_teleport);
                case Player.PlacementStatus.ExtensionMissingStation: return On(_missingExtensionStation);
                case Player.PlacementStatus.WrongBiome: return On(_biome);
                case Player.PlacementStatus.NeedCultivated: return On(_cultivated);
                case Player.PlacementStatus.NeedDirt: return On(_dirt);
                case Player.PlacementStatus.NotInDungeon: return On(_dungeon);
                // Unlisted statuses stay red.
                default: return false;
            }
        }

        // After the game judged the ghost, an ignored status is turned into a valid one.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void UpdatePlacementGhost(Player __instance)
        {
            // Without a ghost there is no status to change.
            if (Ghost(__instance) == null)
            {
                return;
            }

            Player.PlacementStatus status = Status(__instance);
            if (status == Player.PlacementStatus.Valid || !Ignored(status))
            {
                return;
            }

            // Both the stored status and the ghost's look are set to valid.
            Status(__instance) = Player.PlacementStatus.Valid;
            SetGhostValid(__instance, true);
        }

        [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
        [HarmonyPostfix]
        private static void NoBuildLocation(ref bool __result)
        {
            // Only turns true into false, and only while the rule is on.
            if (__result && On(_noBuildZone))
            {
                __result = false;
            }
        }

        // Without a station in range, a hidden stand-in station is reported instead.
        [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
        [HarmonyPostfix]
        private static void HaveStation(ref CraftingStation __result)
        {
            // A station that was found is kept; the placeholder only stands in for none.
            if (__result != null || !On(_missingStation))
            {
                return;
            }

            if (_anyStation == null)
            {
                GameObject holder = new GameObject("BuildRestrictions_AnyStation");
                // Unity calls no Awake on components of an inactive object, so the added station
                // stays out of the world.
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                _anyStation = holder.AddComponent<CraftingStation>();
            }
            __result = _anyStation;
        }
    }
}

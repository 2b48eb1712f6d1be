/*
 * Repairs every damaged building piece within a set radius when a key is pressed, and per biome
 * can also heal spawners there to full health or stop them taking damage. Awake binds the general
 * settings and two switches per biome, then carries over switches from orphaned config entries.
 * Update rate-limits the key and calls Repair, which counts repaired pieces and healed spawners
 * and reports them to the player. Healing and both Destructible damage prefixes decide per spawner
 * through On, which looks up the biome under the spawner's position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BepInEx.Bootstrap;
using SolveRa;

namespace RepairNearby
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.repairnearby";
        public const string Name = "Fentetor's Repair Nearby";
        public const string Version = "1.1.0";

        // The biomes with their own spawner switches, in their order on the switches.
        private static readonly Heightmap.Biome[] Biomes = new[]
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };
        /// <summary>
        /// BiomeNames and Examples are indexed in step with Biomes, as are the two switch arrays
        /// below.
        /// </summary>
        private static readonly string[] BiomeNames = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };
        private static readonly string[] Examples =
        {
            "", // Meadows
            "Greydwarf nests, bone piles", // Black Forest
            "body piles, bone piles", // Swamp
            "", // Mountains
            "", // Plains
            "", // Mistlands
            "the spawn totems", // Ashlands
            ""  // Deep North
        };

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _radius;
        private ConfigEntry<KeyCode> _key;
        /// <summary>
        /// Sized from Biomes.Length, so these must stay declared after Biomes: static field
        /// initializers run in text order.
        /// </summary>
        private static readonly ConfigEntry<bool>[] _repair = new ConfigEntry<bool>[Biomes.Length];
        private static readonly ConfigEntry<bool>[] _protect = new ConfigEntry<bool>[Biomes.Length];
        private float _cooldown;

        // Renamed from "Welravan's ..." (the old file is copied over first).
        private void MigrateConfig()
        {
            // The old file sits beside the new one, named from the same Guid with the other
            // prefix.
            string old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // Copied only when no new file exists yet, and reloaded so the Bind calls below read
            // the copied values.
            if (!File.Exists(Config.ConfigFilePath) && File.Exists(old))
            {
                File.Copy(old, Config.ConfigFilePath);
                Config.Reload();
            }
        }

        private void Awake()
        {
            MigrateConfig();

            _enabled = Config.Bind("General", "Enabled", true, "Turn the repair key on or off.");
            _radius = Config.Bind("General", "Radius (m)", 100f, new ConfigDescription("Building pieces up to this many meters from you are repaired.", new AcceptableValueRange<float>(1f, 200f)));
            _key = Config.Bind("General", "Key", KeyCode.KeypadPlus, "Key that repairs all damaged building pieces around you.");

            for (int i = 0; i < Biomes.Length; i++)
            {
                // An empty Examples entry leaves only the note about spawners from mods.
                string subject = $"Spawners standing in the {BiomeNames[i]}" + (Examples[i].Length > 0 ? $" ({Examples[i]}, and ones from mods)" : " (ones from mods)");
                _repair[i] = Config.Bind("Repair spawners", BiomeNames[i], false,
                    $"{subject}: the key also heals damaged ones within the radius back to full health. " +
                    "The game never heals spawners: every stray hit while farming stays until they break.");
                _protect[i] = Config.Bind("Protect spawners", BiomeNames[i], false,
                    $"{subject} take no damage at all: not from your hits or splash damage, not from creatures' arrows or other players, so farming next to one can never break it.");
            }
            // Runs after all switches are bound, so it can set them.
            CarryOverOldSwitches();
            PatchModule(typeof(Plugin));
        }

        private void Update()
        {
            if (!_enabled.Value) return;
            // After each handled press the key is ignored for half a second, counted in unscaled
            // time so the game's time scale does not change it.
            if (_cooldown > 0f) { _cooldown -= Time.unscaledDeltaTime; return; }
            Player player = Player.m_localPlayer;
            if (player == null || Game.IsPaused() || Typing() || !BepInEx.UnityInput.Current.GetKeyDown(_key.Value)) return;
            _cooldown = 0.5f;
            Repair(player);
        }

        private static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            return Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused;
        }

        private void Repair(Player player)
        {
            Vector3 center = player.transform.position;
            // Distances are compared squared to skip a square root: a 100 m radius compares
            // against 10000.
            float max = _radius.Value * _radius.Value;

            int pieces = 0;
            foreach (WearNTear part in UnityEngine.Object.FindObjectsOfType<WearNTear>())
                if (part != null && (part.transform.position - center).sqrMagnitude <= max && part.Repair()) pieces++;

            // The spawner search is skipped unless at least one biome's repair switch is on.
            int spawners = AnyOn(_repair) ? HealSpawners(center, max) : 0;

            string healed = pieces > 0 ? $"{pieces} building pieces" : "";
            // With 3 pieces and 2 spawners the message reads "Repaired 3 building pieces and 2
            // spawners within 100 m".
            if (spawners > 0) healed += (healed.Length > 0 ? " and " : "") + $"{spawners} spawners";
            player.Message(MessageHud.MessageType.TopLeft, healed.Length > 0 ? $"Repaired {healed} within {_radius.Value:0} m" : $"Nothing to repair within {_radius.Value:0} m");
            Logger.LogInfo($"Repaired {pieces} pieces and {spawners} spawners within {_radius.Value} m");
        }

        // Renamed settings (totems became spawners) keep the old switches: a config bound with a new
        // name/section/wording is written fresh at its defaults, so the players' turned-on spawners are
        // carried over into it and the old entries dropped (they can't be bound again: the file allows one
        // definition per key and only merges orphaned entries back in under exactly their old name).
        private void CarryOverOldSwitches()
        {
            ConfigFile config = Config.File;
            // The orphaned-entries property is not public, so it is read by reflection; if it
            // cannot be found the carry-over does nothing.
            var orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries", AccessTools.all)
                ?.GetValue(config, null) as IDictionary<ConfigDefinition, string>;
            if (orphaned == null) return;

            bool changed = false;
            // Iterates a copy of the keys because entries are removed from the dictionary inside
            // the loop.
            foreach (ConfigDefinition def in new List<ConfigDefinition>(orphaned.Keys))
            {
                // Only entries in a section whose name ends in "Spawn totems" are handled; all
                // others stay orphaned.
                if (!def.Section.EndsWith("Spawn totems")) continue;
                bool on = string.Equals(orphaned[def].Trim(), "true", StringComparison.OrdinalIgnoreCase);
                var switches = def.Key == "Repair spawn totems" ? _repair : def.Key == "Protect spawn totems" ? _protect : null;
                // A single old switch that was on turns on that kind of switch for every biome.
                if (on && switches != null) foreach (ConfigEntry<bool> entry in switches) entry.Value = true;
                orphaned.Remove(def);
                changed = true;
            }
            // Saved only when at least one entry was removed.
            if (changed) config.Save();
        }

        private static bool AnyOn(ConfigEntry<bool>[] switches)
        {
            foreach (ConfigEntry<bool> entry in switches) if (entry != null && entry.Value) return true;
            return false;
        }

        private static bool IsSpawner(Component c)
            => c != null && c.GetComponentInChildren<SpawnArea>(true) != null;

        private static bool On(ConfigEntry<bool>[] switches, Component c)
        {
            // False when no switch in the array is on, when the object has no SpawnArea in its
            // children (inactive ones included), or before the world generator exists.
            if (!AnyOn(switches) || !IsSpawner(c) || WorldGenerator.instance == null) return false;
            Vector3 pos = c.transform.position;
            // Biomes outside the array give index -1 and are never switched on.
            int i = Array.IndexOf(Biomes, WorldGenerator.instance.GetBiome(pos.x, pos.z, -1000f, false));
            return i >= 0 && switches[i] != null && switches[i].Value;
        }

        private static int HealSpawners(Vector3 center, float max)
        {
            int healed = 0;
            foreach (Destructible spawner in UnityEngine.Object.FindObjectsOfType<Destructible>())
            {
                if (spawner == null || (spawner.transform.position - center).sqrMagnitude > max || !On(_repair, spawner)) continue;
                ZNetView view = spawner.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;

                // Maximum health grows with the world level: a spawner with 100 base health at
                // world level 2 and a multiplier of 0.5 gets 100 + 2 × 100 × 0.5 = 200.
                float maxHealth = spawner.m_health + Game.m_worldLevel * spawner.m_health * (Game.instance != null ? Game.instance.m_worldLevelMineHPMultiplier : 0f);
                ZDO zdo = view.GetZDO();
                // A ZDO with no stored health is read as full.
                float health = zdo.GetFloat(Health, maxHealth);
                // The 0.01 margin treats float rounding just under the maximum as full.
                if (health <= 0f || health >= maxHealth - 0.01f) continue; // destroyed or already full

                // Ownership is claimed first, so the write comes from the owning client.
                if (!view.IsOwner()) view.ClaimOwnership();
                zdo.Set(Health, maxHealth);
                healed++;
            }
            return healed;
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage)), HarmonyPrefix]
        private static bool ProtectSpawner(Destructible __instance) => !On(_protect, __instance); // skip the hit entirely

        // The damage RPC from other players is handled on the instance's own client.
        [HarmonyPatch(typeof(Destructible), "RPC_Damage"), HarmonyPrefix]
        private static bool ProtectSpawnerOwner(Destructible __instance) => !On(_protect, __instance);

        /// <summary>
        /// Key under which the spawner's health is stored in its ZDO.
        /// </summary>
        private static readonly int Health = "health".GetStableHashCode();
    }
}

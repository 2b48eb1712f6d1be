/*
 * Replaces the wet check in WearNTear.UpdateWear with WetForWear, so weather wear can be turned
 * off per piece. WetForWear leaves ships as the game has them, treats pieces in water or within
 * the set height above it as dry when water protection is on, and treats rain-wet pieces as dry
 * when rain protection applies to them by name filter and health cap. Awake copies over a config
 * file stored under an older name when no current file exists, binds the settings, and parses the
 * filter words, which are parsed again whenever the list setting changes.
 */
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace NoWeatherDamage
{
    /// <summary>Stops rain and water from wearing down building pieces, with an optional damage cap and a piece filter.</summary>
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.noweatherdamage";
        public const string Name = "Fentetor's No Weather Damage";
        public const string Version = "1.0.1";

        private static ConfigEntry<bool> _rain;
        private static ConfigEntry<bool> _water;
        private static ConfigEntry<int> _rainMaxDamage;
        private static ConfigEntry<Filter> _filter;
        private static ConfigEntry<string> _filterList;
        private static ConfigEntry<float> _waterline;

        public enum Filter { All, OnlyListed, AllExceptListed }

        /// <summary>
        /// Lowercase, trimmed, non-empty words; empty until ParseList runs.
        /// </summary>
        private static string[] _filterWords = new string[0];

        /// <summary>
        /// Accessors for a private field and method of WearNTear, resolved once.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, bool> RainWet = AccessTools.FieldRefAccess<WearNTear, bool>("m_rainWet");
        private static readonly System.Func<WearNTear, bool> UnderWater = AccessTools.MethodDelegate<System.Func<WearNTear, bool>>(AccessTools.Method(typeof(WearNTear), "IsUnderWater"));

        private void MigrateConfig()
        {
            // Copied only when the current file does not exist and the old-named one does; Reload
            // then reads the copied values.
            string oldPath = System.IO.Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(oldPath)) { return; }
            System.IO.File.Copy(oldPath, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            _rain = Config.Bind("Rain", "Protect from rain", true, "Buildings without a roof do not lose health in the rain.");
            _rainMaxDamage = Config.Bind("Rain", "Max rain damage (%)", 0, new ConfigDescription("How much health rain may still take from a piece: 0 = none, 50 = normal (rain normally stops at half health).", new AcceptableValueRange<int>(0, 50)));
            _filter = Config.Bind("Rain", "Which pieces", Filter.All, "All = protect every piece. OnlyListed = only pieces that match the list below. AllExceptListed = every piece except those.");
            _filterList = Config.Bind("Rain", "Piece list", "", "Words matched against piece names, comma-separated, e.g. \"wood_floor, roof\".");
            _water = Config.Bind("Water", "Protect from water", true, "Pieces standing in water or just above it (docks, piers, boathouses) do not rot. Ships are not affected.");
            _waterline = Config.Bind("Water", "Waterline height (m)", 2.5f, new ConfigDescription("How far above the water a piece still counts as \"at the water\", in meters.", new AcceptableValueRange<float>(0f, 10f)));
            // Hooked before the first parse, so later edits to the list take effect while the game
            // runs.
            _filterList.SettingChanged += (_, __) => ParseList();
            ParseList();
            PatchModule(typeof(Plugin));
        }

        private static void ParseList()
        {
            // Null counts as empty. Example: " Wood_Floor, ,roof" gives "wood_floor" and "roof".
            _filterWords = (_filterList.Value ?? "").Split(',').Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToArray();
        }

        // Points the wet check in UpdateWear at WetForWear.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
        static IEnumerable<CodeInstruction> UpdateWear(IEnumerable<CodeInstruction> instructions)
        {
            var isWet = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.IsWet));
            var replacement = AccessTools.Method(typeof(Plugin), nameof(WetForWear));
            int replaced = 0;
            foreach (var code in instructions)
            {
                // IsWet calls are matched by method. The static replacement takes the WearNTear
                // that was pushed as the call's receiver as its argument, so the stack stays the
                // same.
                if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) && code.operand as System.Reflection.MethodInfo == isWet)
                {
                    replaced++;
                    yield return new CodeInstruction(OpCodes.Call, replacement).WithLabels(code.labels).WithBlocks(code.blocks);
                }
                else
                {
                    yield return code;
                }
            }
            if (replaced == 0)
            {
                // Logged after the whole method has been read, when no call was replaced.
                UnityEngine.Debug.LogWarning("[No Weather Damage] Rain/water check not found in WearNTear.UpdateWear; the mod does nothing.");
            }
        }

        /// <summary>
        /// Returns whether the piece counts as wet for wear; false stops weather wear for that
        /// update.
        /// </summary>
        public static bool WetForWear(WearNTear piece)
        {
            bool rain = RainWet(piece);
            bool water = UnderWater(piece);
            if (!rain && !water) { return false; }

            // Any piece with a Ship above it keeps the plain wet result, before any protection
            // applies.
            if (piece.GetComponentInParent<Ship>() != null) { return true; } // ships keep the vanilla behaviour

            // Water protection covers rain as well: a rain-wet piece at the waterline counts as
            // dry whatever the rain settings.
            if (_water.Value && (water || AtWaterline(piece))) { return false; }
            // Under water with water protection off stays wet; the rain filter does not apply.
            if (water) { return true; }
            return !RainProtected(piece);
        }

        private static bool AtWaterline(WearNTear piece)
        {
            UnityEngine.Vector3 pos = piece.transform.position;
            WaterVolume volume = null;
            float water = Floating.GetWaterLevel(pos, ref volume);
            // Readings at or below -1000 count as no water. Example: water at 30 with a 2.5 m
            // waterline protects a piece at 32, not one at 33.
            return water > -1000 && pos.y <= water + _waterline.Value;
        }

        private static bool RainProtected(WearNTear piece)
        {
            if (!_rain.Value || !Matches(piece)) { return false; }
            int maxDamage = _rainMaxDamage.Value;
            // A cap of 0 always protects; otherwise rain wears the piece until its health fraction
            // reaches 1 - cap / 100. Example: cap 20 leaves a piece at 0.9 wet and one at 0.8 dry.
            return maxDamage <= 0 || piece.GetHealthPercentage() <= 1f - (maxDamage / 100f);
        }

        private static bool Matches(WearNTear piece)
        {
            // All skips the name check.
            if (_filter.Value == Filter.All) { return true; }
            string name = piece.gameObject.name.ToLowerInvariant();
            bool listed = false;
            foreach (var word in _filterWords)
            {
                // Substring match against the lowercase GameObject name.
                if (name.Contains(word)) { listed = true; break; }
            }
            // With an empty list, OnlyListed protects nothing and AllExceptListed protects every
            // piece.
            return _filter.Value == Filter.OnlyListed ? listed : !listed;
        }
    }
}

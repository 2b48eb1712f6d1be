using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BuildMenuMemory
{
    // Which placeable category each player had open, and which folder of it, so the menu
    // comes back on the same one. Remembered on the character, so it is yours alone and
    // follows you; tools and characters each have their own. Folders are reopened through
    // the game's own tag selection.
    public class Plugin : SolveRa.FentetorModule
    {
        public const string Guid = "fentetor.valheim.buildmenumemory";
        public const string Name = "Fentetor's Build Menu Memory";
        public const string Version = "1.0.0";

        // Key in the character's custom data. Folders are stored by name, not by tag id.
        private const string DataKey = "fentetor_buildmenumemory";
        /// <summary>
        /// Separators for the saved string. A tool, tab or folder name that contains either one
        /// splits differently on load, and its entry is lost.
        /// </summary>
        private const char Field = '\u001F';
        private const char Entry = '\u001E';

        private static ManualLogSource _log;
        private static Player _loadedFor;
        /// <summary>
        /// True only inside SelectPieceList, so tag changes the game makes there are not stored as
        /// folders.
        /// </summary>
        private static bool _switching;
        /// <summary>
        /// True while OpenBuildMenu runs, so its own tab selection does not overwrite the
        /// remembered tab before Opened restores it.
        /// </summary>
        private static bool _opening;

        private static readonly AccessTools.FieldRef<BuildUi, int> CurrentTab =
            AccessTools.FieldRefAccess<BuildUi, int>("m_currentPieceList");
        private static readonly AccessTools.FieldRef<BuildUi, int> CurrentTag =
            AccessTools.FieldRefAccess<BuildUi, int>("m_currentTagId");
        private static readonly AccessTools.FieldRef<BuildUi, PieceTable> CurrentTool =
            AccessTools.FieldRefAccess<BuildUi, PieceTable>("m_currentBuildTool");
        private static readonly AccessTools.FieldRef<BuildUi, List<BuildUiTagButton>> TagButtons =
            AccessTools.FieldRefAccess<BuildUi, List<BuildUiTagButton>>("m_tagButtons");
        private static readonly MethodInfo SelectTag =
            AccessTools.Method(typeof(BuildUi), "OnSelectTag", new[] { typeof(int) });

        private static readonly Dictionary<string, string> Folders = new Dictionary<string, string>(); // "tool\u001Ftab" => folder name
        private static readonly Dictionary<string, int> Tabs = new Dictionary<string, int>(); // "tool" => tab
        private static readonly FieldInfo PieceLists = AccessTools.Field(typeof(BuildUi), "m_pieceLists");

        private void Awake()
        {
            _log = Logger;
            PatchModule(typeof(Plugin));
        }

        private void OnDestroy()
        {
            _loadedFor = null;
            // Cleared so that a later load reads the character's data again.
            _switching = _opening = false;
        }

        // Wherever the player ends up, inside a folder or back up a level.
        [HarmonyPatch(typeof(BuildUi), "SetCurrentTag")]
        [HarmonyPostfix]
        private static void FolderOpened(BuildUi __instance)
        {
            if (_switching || !Load())
            {
                return;
            }
            string tool = ToolName(__instance);
            if (tool == null)
            {
                return;
            }

            int tag = CurrentTag(__instance);
            // Tag -1 is the top level. It is stored as "", which TabChanged treats as nothing to
            // reopen.
            BuildUiTagButton found = tag == -1 ? null : TagButtons(__instance)?.FirstOrDefault(b =>
                b != null && b.m_tagId == tag);
            Folders[tool + Field + CurrentTab(__instance)] = found != null &&
                found.m_displayName != null ? found.m_displayName : "";
            Save();
        }

        // While a tab is being switched, tag changes are the game's own and are not remembered.
        [HarmonyPatch(typeof(BuildUi), "SelectPieceList")]
        [HarmonyPrefix]
        private static void TabChanging()
        {
            _switching = true;
        }

        // After a tab is shown: remember it (unless the menu is opening) and, unless it was
        // only refreshed, reopen the folder last used on it.
        [HarmonyPatch(typeof(BuildUi), "SelectPieceList")]
        [HarmonyFinalizer]
        private static void TabChanged(BuildUi __instance, int tabIndex, bool refreshOnly)
        {
            // Runs as a finalizer, so _switching is reset even when SelectPieceList throws.
            _switching = false;
            if (!Load())
            {
                return;
            }
            string tool = ToolName(__instance);
            if (tool == null)
            {
                return;
            }

            if (!_opening)
            {
                Tabs[tool] = tabIndex;
                Save();
            }
            // A refresh keeps the folder the player is in.
            if (refreshOnly || !Folders.TryGetValue(tool + Field + tabIndex, out string folder) ||
                folder.Length == 0)
            {
                return;
            }
            // Matched by display name because tag ids are not stored. With duplicate names, the
            // first button wins.
            BuildUiTagButton match = TagButtons(__instance)?.FirstOrDefault(b =>
                b != null && b.m_displayName == folder);
            if (match == null || SelectTag == null)
            {
                return;
            }
            try
            {
                SelectTag.Invoke(__instance, new object[] { match.m_tagId });
            }
            catch (Exception ex)
            {
                // MethodInfo.Invoke wraps the thrown exception, so the inner one carries the real
                // message.
                _log?.LogWarning("Could not open the remembered folder: " + (ex.InnerException ?? ex).Message);
            }
        }

        // Remembers the tool before the menu opens; tab changes while opening are not saved.
        [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
        [HarmonyPrefix]
        private static void Opening(BuildUi __instance, out PieceTable __state)
        {
            __state = CurrentTool(__instance);
            _opening = true;
        }

        [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
        [HarmonyFinalizer]
        private static void OpenDone()
        {
            // A finalizer, so _opening is cleared even if OpenBuildMenu throws.
            _opening = false;
        }

        [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
        [HarmonyPostfix]
        private static void Opened(BuildUi __instance, PieceTable __state)
        {
            // Cleared before the selection below, so it counts as a normal tab change and is
            // saved.
            _opening = false;
            PieceTable table = CurrentTool(__instance);
            // Reopening with the same tool keeps whatever tab is showing.
            if (table == null || table == __state || !Load())
            {
                return;
            }
            // Only the tab is selected here; selecting it reopens its folder.
            int pages = (PieceLists?.GetValue(__instance) as IList)?.Count ?? 0;
            if (Tabs.TryGetValue(table.name, out int tab) && tab != CurrentTab(__instance) &&
                tab >= 0 && tab < pages)
            {
                // refreshOnly is false so that TabChanged also reopens the tab's folder.
                __instance.SelectPieceList(tab, false);
            }
        }

        private static string ToolName(BuildUi ui)
        {
            PieceTable tool = CurrentTool(ui);
            return tool == null ? null : tool.name;
        }

        // Reads the remembered tabs and folders from the local character's custom data,
        // once per character.
        private static bool Load()
        {
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return false;
            }
            // Data is read once per Player object, so switching characters reloads it.
            if (_loadedFor == local)
            {
                return true;
            }
            _loadedFor = local;
            Folders.Clear();
            Tabs.Clear();
            // Missing or empty data still counts as loaded, with empty maps.
            if (!local.m_customData.TryGetValue(DataKey, out string data) ||
                string.IsNullOrEmpty(data))
            {
                return true;
            }
            foreach (string entry in data.Split(Entry))
            {
                string[] parts = entry.Split(Field);
                if (parts.Length == 2 && int.TryParse(parts[1], out int tab))
                {
                    Tabs[parts[0]] = tab;
                }
                else if (parts.Length == 3)
                {
                    Folders[parts[0] + Field + parts[1]] = parts[2];
                }
            }
            return true;
        }

        private static void Save()
        {
            Player local = Player.m_localPlayer;
            // Writes only to the character whose data was loaded, so one character's maps never
            // land in another's data.
            if (local == null || _loadedFor != local)
            {
                return;
            }
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, int> tab in Tabs)
            {
                text.Append(tab.Key).Append(Field).Append(tab.Value).Append(Entry);
            }
            foreach (KeyValuePair<string, string> folder in Folders)
            {
                text.Append(folder.Key).Append(Field).Append(folder.Value).Append(Entry);
            }
            if (text.Length > 0)
            {
                // Drops the separator after the last entry.
                text.Length--;
            }
            // The whole string is rewritten on every save.
            local.m_customData[DataKey] = text.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// One sub-mod inside a combined mod. It looks like a plugin of its own
    /// (its own logger, its own settings, its own patches) but it has no
    /// settings file of its own and never shows on its own.
    /// </summary>
    public abstract partial class FentetorModule : MonoBehaviour
    {
        /// <summary>Adds a line to the "Mods installed twice" popup.</summary>
        protected void ReportReplacedMod(string what)
        {
            // Falls back to StartingHost because this can be called from Awake, before Host is
            // set; with neither, the report is dropped.
            FentetorPlugin host = Host ?? FentetorPlugin.StartingHost;
            if (host == null)
            {
                return;
            }
            host.ReportReplaced(what);
        }
    }
}

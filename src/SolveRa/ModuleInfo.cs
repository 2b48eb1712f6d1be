using System;
using SolveRa;

namespace SolveRa
{
    /// <summary>
    /// One sub-mod as the combined mod lists it: what it is called, the
    /// GUID it had as a separate mod (its old settings file is named after
    /// it), and what it needs to run.
    /// </summary>
    public sealed class ModuleInfo
    {
        public readonly Type Type;
        public readonly string Title;
        public readonly string OldGuid;
        public readonly string Description;
        /// <summary>
        /// Plugin GUIDs that must be loaded before the sub-mod starts; null becomes an empty array,
        /// never null.
        /// </summary>
        public readonly string[] Requires;
        /// <summary>
        /// Used as the switch's default, and also decides whether an old settings file turns the
        /// switch on during the first run.
        /// </summary>
        public readonly bool DefaultOn;
        /// <summary>Titles the sub-mod had before, whose switch and sections hold its settings.</summary>
        public readonly string[] OldTitles;

        public ModuleInfo(Type type, string title, string oldGuid, string description,
            string[] requires = null, bool enabledByDefault = true, params string[] oldTitles)
        {
            Type = type;
            Title = title;
            OldGuid = oldGuid;
            Description = description;
            Requires = requires ?? new string[0];
            DefaultOn = enabledByDefault;
            OldTitles = oldTitles;
        }
    }
}

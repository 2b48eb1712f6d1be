// Stand-in for the three HarmonyX calls the code makes, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace HarmonyLib
{
    public static class HarmonyXCalls
    {
        /// <summary>HarmonyX's PatchAll(Type): the patches of one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>HarmonyX's UnpatchSelf: every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        extension(Patches patches)
        {
            /// <summary>HarmonyX's IL manipulators; Lib.Harmony has none.</summary>
            public ReadOnlyCollection<Patch> ILManipulators => new ReadOnlyCollection<Patch>(new List<Patch>());
        }
    }
}

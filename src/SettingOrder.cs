using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

// ---------------------------------------------------------------------------
// Keeps the settings menu tidy. Configuration Manager sorts alphabetically,
// which buries settings like "Disable all mods" in the middle where people
// miss them. Every setting gets an Order, counting down in the order the
// settings were bound, so they show up in the order they are defined.
//
// Settings bound later (per station distance indexes, friend lists, ...) would
// land next to the ones just above them, so call Apply again after binding
// those and it re-numbers whatever is still unmarked.
// ---------------------------------------------------------------------------

internal static class SettingOrder
{
    /// <summary>
    /// Gives every entry that has no Order yet a descending Order, starting at 1000 for the first
    /// bound. Entries that already carry an Order keep it, so calling this again only numbers the
    /// ones added since.
    /// </summary>
    internal static void Apply(ConfigFile config)
    {
        // ConfigEntryBase.Description has no setter, so a new description
        // goes in through its backing field.
        FieldInfo descriptionField = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
        // Without the backing field no description can be replaced, so nothing is ordered at all.
        if (descriptionField == null)
        {
            return;
        }

        int order = 1000;
        foreach (var definition in config.Keys.ToList())
        {
            // Keys are copied with ToList before looping because the loop swaps descriptions on
            // the entries.
            ConfigEntryBase entry = config[definition];
            ConfigDescription description = entry.Description;
            object[] tags = description?.Tags ?? new object[0];
            // Matched by type name, not type, so an attributes object from any assembly counts,
            // including this file's own nested class.
            object attribute = tags.FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");

            if (attribute != null)
            {
                FieldInfo orderField = AccessTools.Field(attribute.GetType(), "Order");
                // Only fills in an Order that is still null; a value set earlier or by the sub-mod
                // itself is left alone.
                if (orderField != null && orderField.GetValue(attribute) == null)
                {
                    orderField.SetValue(attribute, order);
                }
            }
            else
            {
                // The old text, acceptable values and tags are carried over, and the new
                // attributes object is appended after the existing tags.
                descriptionField.SetValue(entry, new ConfigDescription(
                    description?.Description ?? "",
                    description?.AcceptableValues,
                    tags.Concat(new object[]
                    {
                        new ConfigurationManagerAttributes { Order = order },
                    }).ToArray()));
            }
            // Counts down, so the 1000th-bound entry gets 1 and any later one goes to zero and
            // below; a higher number shows first.
            order--;
        }
    }

    // Field names have to match ConfigurationManager's internal class exactly.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable so an unset Order can be told apart from zero.
        /// </summary>
        public int? Order;
    }
}

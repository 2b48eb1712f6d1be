// Stand-in for BepInEx's ConfigFile and its entries: binds settings, reads and writes a .cfg file in BepInEx's text form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        // Bind order (nothing is ever removed, so the dictionary keeps it).
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose setting is not bound (yet); written back on Save.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(key, out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>The entry bound earlier under this definition, else a new one holding the file's value if it parses.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"{configDefinition} is already bound as {existing.SettingType.Name}");
            if (!Values.Supports(typeof(T))) throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            TakeOrphan(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound settings take its values, the others become orphaned.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim(), false)] = line.Substring(eq + 1).Trim();
            }
            foreach (var entry in _entries.Values) TakeOrphan(entry);
        }

        // The file's value for a bound entry: set if it parses, and no longer orphaned either way.
        private void TakeOrphan(ConfigEntryBase entry)
        {
            if (!OrphanedEntries.Remove(entry.Definition, out var value)) return;
            _loading = true;
            // A value that fails to parse is dropped here with no message, because this stub's
            // SetSerializedValue throws; BepInEx's own SetSerializedValue catches the parse error
            // itself and logs a warning.
            try { entry.SetSerializedValue(value); }
            catch (Exception) { }
            finally { _loading = false; }
        }

        /// <summary>Writes every bound and orphaned setting, sections sorted, entries in bind order.</summary>
        public void Save()
        {
            // This stub always writes one header line naming the file; BepInEx's Save writes the
            // owning plugin's name, version and GUID here instead, and only when the file has an
            // owner.
            var text = new StringBuilder("## Settings file: " + Path.GetFileName(ConfigFilePath) + "\n");
            var sections = _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append("\n[").Append(section).Append("]\n");
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    text.Append('\n');
                    var description = entry.Description?.Description;
                    if (!string.IsNullOrEmpty(description)) text.Append("## ").Append(description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Values.Write(entry.DefaultValue)).Append('\n');
                    var acceptable = entry.Description?.AcceptableValues;
                    if (acceptable != null) text.Append(acceptable.ToDescriptionString()).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
            }
            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(SettingChangedEventArgs args)
        {
            SettingChanged?.Invoke(this, args);
            if (SaveOnConfigSet && !_loading) Save();
        }
    }

    public sealed class ConfigDefinition
    {
        private static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key) : this(section, key, true) { }

        internal ConfigDefinition(string section, string key, bool check)
        {
            if (check && (section.IndexOfAny(Invalid) >= 0 || key.IndexOfAny(Invalid) >= 0))
                throw new ArgumentException($"'{section}' / '{key}' holds a character a config file can not store");
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty one in this stub, while BepInEx's
            // ConfigDescription throws ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            File = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        private protected readonly ConfigFile File;
        public ConfigDefinition Definition { get; }
        // No setter: the code swaps it through <Description>k__BackingField.
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Values.Write(BoxedValue);

        /// <summary>Throws when the text is no value of SettingType.</summary>
        public void SetSerializedValue(string value) => BoxedValue = Values.Read(value, SettingType);

        private protected object Clamp(object value) => Description?.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        // Field-like on purpose: the code strips handlers through the backing field.
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                var args = new SettingChangedEventArgs();
                SettingChanged?.Invoke(this, args);
                File.OnSettingChanged(args);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// This stub's event args are empty; BepInEx's SettingChangedEventArgs is built with the
    /// changed entry and exposes it as ChangedSetting.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs { }

    /// <summary>Setting values to and from the file's text, in the invariant culture.</summary>
    internal static class Values
    {
        /// <summary>
        /// This stub accepts every primitive type, char and pointer-sized integers included, and no
        /// Unity types; BepInEx's converter takes a fixed list of numeric types, bool, string,
        /// decimal and enums, plus Unity's Color, vectors and Quaternion.
        /// </summary>
        internal static bool Supports(Type type) =>
            type == typeof(string) || type == typeof(KeyboardShortcut) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);

        /// <summary>
        /// Strings are written and read back exactly as they are here, while BepInEx's converter
        /// escapes backslashes, quotes and line breaks when writing and unescapes them when
        /// reading.
        /// </summary>
        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            KeyboardShortcut k => k.Serialize(),
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Read(string text, Type type) =>
            type == typeof(string) ? text
            : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : type.IsEnum ? Enum.Parse(type, text.Trim(), true)
            : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
    }
}

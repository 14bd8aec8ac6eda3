// Stand-in for BepInEx's configuration (BepInEx.Configuration): the config file that reads saved values and
// writes itself back in BepInEx's usual shape when a setting is bound or changed, its typed entries, value
// ranges and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        // Saved keys nothing has bound yet; they are kept and written back.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// A key that was never bound gives null here, whereas BepInEx's indexer throws
        /// KeyNotFoundException. Host.Setting relies on the null.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => _entries.Find(e => e.Definition == new ConfigDefinition(section, key));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx's Bind throws ArgumentException when its TomlTypeConverter cannot convert T;
        /// this stub binds any T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (this[section, key] is ConfigEntryBase existing)
            {
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"{definition} is already bound as {existing.SettingType.Name}.");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            if (OrphanedEntries.Remove(definition, out string saved))
            {
                entry.SetSerializedValue(saved);
            }
            Save();
            return entry;
        }

        // Bound settings take the saved values; other keys become orphans.
        public void Reload()
        {
            _reloading = true;
            OrphanedEntries.Clear();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith("#") && split > 0)
                {
                    string key = line[..split].Trim(), value = line[(split + 1)..].Trim();
                    if (this[section, key] is ConfigEntryBase entry)
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        OrphanedEntries[new ConfigDefinition(section, key)] = value;
                    }
                }
            }
            _reloading = false;
        }

        // Sections go in name order; in each, bound settings in bind order, then orphans.
        public void Save()
        {
            var writer = new StringWriter();
            if (_owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                writer.WriteLine();
            }
            var sections = _entries.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct();
            foreach (string section in sections.OrderBy(s => s, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section}]");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    writer.WriteLine();
                    entry.WriteDescription(writer);
                    writer.WriteLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    writer.WriteLine();
                    writer.WriteLine($"{orphan.Key.Key} = {orphan.Value}");
                }
                writer.WriteLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }

        // The file is saved before the handlers run, so they already find the new value on disk.
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!_reloading)
            {
                Save();
            }
            entry.RaiseSettingChanged();
        }
    }

    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description ?? "";
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags ?? new object[0];
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// The range is not checked here, whereas BepInEx's constructor throws ArgumentException when
    /// minValue is not lower than maxValue.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Text.Write(MinValue)} to {Text.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Text.Write(BoxedValue);

        // Text that does not parse leaves the value as it was, with a warning, as BepInEx does.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Text.Read(value, SettingType);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal abstract void RaiseSettingChanged();

        public void WriteDescription(TextWriter writer)
        {
            if (Description.Description.Length > 0)
            {
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + Text.Write(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        // A new value is clamped first; only a real change saves the file and raises the events.
        public T Value
        {
            get => _value;
            set
            {
                value = (T)Clamp(value);
                if (!Equals(_value, value))
                {
                    _value = value;
                    ConfigFile.OnSettingChanged(this);
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void RaiseSettingChanged() => SafeEvents.Raise(SettingChanged, ConfigFile.Log, this, EventArgs.Empty);
    }

    // The text form of values: invariant culture, lower-case booleans, shortcuts as "H + LeftAlt".
    internal static class Text
    {
        /// <summary>
        /// Strings are written and read unchanged here. BepInEx's TomlTypeConverter escapes them,
        /// for example a line break as \n, so in this stub a string holding a line break splits its
        /// line in the saved file.
        /// </summary>
        internal static string Write(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object Read(string text, Type type) =>
            type == typeof(bool) ? bool.Parse(text)
            : type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // The main key comes first, then the modifiers; the empty shortcut has no keys.
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = mainKey == KeyCode.None ? new KeyCode[0]
                : modifiers.Where(m => m != KeyCode.None).Prepend(mainKey).Distinct().ToArray();
        }

        private KeyCode[] Keys => _keys ?? new KeyCode[0];

        public KeyCode MainKey => Keys.Length > 0 ? Keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => Keys.Skip(1);

        // True on the frame the main key goes down while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => Keys.Length == 0 ? "None" : string.Join(" + ", Keys);

        // Text naming no real key gives the empty shortcut, with a warning, as BepInEx does.
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => Enum.Parse<KeyCode>(part, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys[1..]);
            }
            catch (ArgumentException)
            {
                ConfigFile.Log.LogWarning("Failed to read keybind from settings: " + str);
                return Empty;
            }
        }

        public bool Equals(KeyboardShortcut other) => Keys.SequenceEqual(other.Keys);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Keys.Aggregate(17, (hash, key) => hash * 31 + (int)key);
    }
}

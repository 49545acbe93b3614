// Stand-in for BepInEx 5's configuration, written for this project: a real .cfg file of
// [Section] blocks and "Key = Value" lines with the description, type and default above
// each entry. Binding reads the file's value; setting a value saves the file (while
// SaveOnConfigSet); Reload reads the file again into the bound entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType,
            object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            // BepInEx logs a warning naming the setting and value when a value does not parse and
            // catches any exception there. This stub drops the value silently and lets exceptions
            // of other types through.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // A value that does not parse leaves the entry as it was, as BepInEx does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        // Values of keys that no plugin has bound (yet), kept so a save does not drop them.
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// BepInEx rejects, with an ArgumentException, a section or key that holds characters such
        /// as '=', a newline or square brackets. This stub accepts any name, so such a name can
        /// break the file's lines and the section-and-key id.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var id = section + "\n" + key;
            if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries[id] = entry;
            if (_orphans.TryGetValue(id, out var stored))
            {
                _loading = true;
                try { entry.SetSerializedValue(stored); }
                finally { _loading = false; }
                _orphans.Remove(id);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _loading = true;
            try
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    var at = line.IndexOf('=');
                    if (at <= 0) continue;
                    var id = section + "\n" + line.Substring(0, at).Trim();
                    var value = line.Substring(at + 1).Trim();
                    if (_entries.TryGetValue(id, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[id] = value;
                }
            }
            finally { _loading = false; }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }
            var all = _entries.Values.Select(e => (e.Section, e.Key, Entry: e))
                .Concat(_orphans.Select(o => (Section: o.Key.Split('\n')[0], Key: o.Key.Split('\n')[1], Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var (_, key, entry) in group)
                {
                    if (entry == null)
                    {
                        text.AppendLine($"{key} = {_orphans[group.Key + "\n" + key]}").AppendLine();
                        continue;
                    }
                    if (!string.IsNullOrEmpty(entry.Description))
                        foreach (var line in entry.Description.Split('\n')) text.AppendLine("## " + line.TrimEnd('\r'));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    if (entry.SettingType.IsEnum)
                        text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    text.AppendLine($"{key} = {entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged()
        {
            if (!_loading && SaveOnConfigSet) Save();
        }
    }

    /// <summary>How values are written in the file: invariant numbers, lower-case booleans,
    /// enum names, strings as they are.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// BepInEx escapes strings with backslashes on save, unescapes them on load and throws for
        /// a type with no registered converter. This stub writes strings raw and falls back to
        /// ToString and Convert.ChangeType for any type.
        /// </summary>
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable && !type.IsEnum)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(bool)) return bool.Parse(value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

// Plain stand-in for BepInEx's configuration (BepInEx.Configuration): a ConfigFile that binds
// entries from and saves them to a plain "[Section]" / "Key = Value" file, and raises
// SettingChanged when a value changes. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        /// <summary>
        /// This stub converts with Convert.ChangeType, not BepInEx's type converters. A value that
        /// fails to parse is dropped silently, where BepInEx logs a warning.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = Clamp(defaultValue); }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> orphaned = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[id] = entry;
            if (orphaned.TryGetValue(id, out var text)) { orphaned.Remove(id); entry.SetSerializedValue(text); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file; known entries take their values, others wait for their Bind.</summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string id = section + "\n" + line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(id, out var entry)) entry.SetSerializedValue(value);
                else orphaned[id] = value;
            }
        }

        /// <summary>
        /// Unlike BepInEx, this stub writes no "Setting type" or "Acceptable value range" lines.
        /// Orphaned keys come after the bound ones under repeated section headers, where BepInEx
        /// groups them into the sorted sections.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (var e in entries.Values)
            {
                if (!sections.TryGetValue(e.Definition.Section, out var list)) sections[e.Definition.Section] = list = new List<ConfigEntryBase>();
                list.Add(e);
            }
            foreach (var s in sections)
            {
                sb.Append('[').Append(s.Key).AppendLine("]").AppendLine();
                foreach (var e in s.Value)
                {
                    if (e.Description.Description.Length > 0) sb.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "));
                    sb.Append("# Default value: ").AppendLine(e.DefaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
            }
            foreach (var o in orphaned)
            {
                var parts = o.Key.Split('\n');
                sb.Append('[').Append(parts[0]).AppendLine("]").Append(parts[1]).Append(" = ").AppendLine(o.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}

// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file on disk, its entries, descriptions and value conversion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This stub takes no lock around Bind, Reload or Save, unlike BepInEx, which runs them under
    /// one shared lock so that calls from several threads don't interleave their file and
    /// dictionary work.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Lines of the file no binding claims; written back by Save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            // BepInEx checks up front that the converter supports T and throws ArgumentException
            // before adding anything, and it casts an existing entry directly, so a mismatch there
            // gives InvalidCastException. Here an unsupported T is added first and only fails in
            // Save, as InvalidOperationException, and a mismatched existing entry throws
            // InvalidOperationException.
            if (Entries.TryGetValue(definition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}.");
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            Entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _reloading = true;
            try
            {
                OrphanedEntries.Clear();
                var section = string.Empty;
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    var split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    var definition = new ConfigDefinition(section, split[0].Trim());
                    if (Entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(split[1].Trim());
                    else OrphanedEntries[definition] = split[1].Trim();
                }
            }
            finally { _reloading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (directory != null) Directory.CreateDirectory(directory);
            var lines = Entries.Select(e => (e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (_owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                writer.WriteLine();
            }
            foreach (var section in lines.GroupBy(l => l.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var line in section)
                {
                    writer.WriteLine();
                    line.Entry?.WriteDescription(writer);
                    writer.WriteLine($"{line.Key.Key} = {line.Value}");
                }
                writer.WriteLine();
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_reloading) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected here, unlike BepInEx, which also throws ArgumentException for
            // a section or key with leading or trailing whitespace or with characters such as '=',
            // '[', ']', quotes, backslash, tab or newline that the file format can't hold.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass this check, so a range from 5 to 5 is accepted here, while BepInEx
            // rejects it because it requires the minimum to be strictly lower than the maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException($"The acceptable values of {definition} are not of type {settingType.Name}.");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    /// <summary>
    /// BepInEx's ConfigEntry&lt;T&gt; also has its own SettingChanged event, raised when this entry
    /// changes, and this stub has none, so listeners can only subscribe to
    /// ConfigFile.SettingChanged and check ChangedSetting.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue == null && typeof(T) == typeof(string) ? (object)string.Empty : defaultValue, configDescription)
        {
            _value = ClampValue((T)DefaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (valueType.IsEnum || valueType.IsPrimitive || valueType == typeof(decimal)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType.IsPrimitive || valueType == typeof(decimal)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert to type {valueType.Name}");
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
                sb.Append(c switch { '\\' => @"\\", '"' => "\\\"", '\n' => @"\n", '\r' => @"\r", '\t' => @"\t", '\0' => @"\0", _ => c.ToString() });
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text ?? string.Empty;
            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
                var c = text[++i];
                sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '0' => '\0', _ => c });
            }
            return sb.ToString();
        }
    }
}

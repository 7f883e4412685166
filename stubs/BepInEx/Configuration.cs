// Stand-in for BepInEx.Configuration: a .cfg file of typed entries, loaded, clamped, saved and reporting changes as BepInEx does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration {
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition> {
        public ConfigDefinition(string section, string key) {
            // Only null is refused in this stub. BepInEx's ConfigDefinition also throws for a
            // section or key that has leading or trailing whitespace, or that holds characters
            // such as =, [, ], quote marks, backslash, tab or newline.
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

    public class ConfigDescription {
        /// <summary>
        /// This stub has no tags parameter or Tags property. BepInEx's ConfigDescription carries
        /// optional tags for other plug-ins to read.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public AcceptableValueRange(T minValue, T maxValue) {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public abstract class ConfigEntryBase {
        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description) {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TypeConverter.Serialize(BoxedValue, SettingType);

        /// <summary>A value that does not parse is reported and ignored, keeping the current one.</summary>
        public void SetSerializedValue(string value) {
            try { BoxedValue = TypeConverter.Deserialize(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        internal void WriteDescription(StringBuilder text) {
            if (Description.Description.Length > 0) text.Append("## ").AppendLine(Description.Description.Replace("\n", "\n## "));
            text.Append("# Setting type: ").AppendLine(SettingType.Name);
            text.Append("# Default value: ").AppendLine(TypeConverter.Serialize(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) {
                text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    text.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Clamped by the acceptable values; a change fires SettingChanged and saves the file when SaveOnConfigSet.</summary>
        public T Value {
            get => _value;
            set {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // The file itself raises no event in this stub. BepInEx's ConfigFile also has a
                // SettingChanged event, raised on each entry change, and a ConfigReloaded event,
                // raised by Reload; neither exists here.
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>A settings file: `Key = value` lines under `[Section]` headers, with comment lines describing each setting.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>> {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        static readonly List<WeakReference<ConfigFile>> Open = new List<WeakReference<ConfigFile>>();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        /// <summary>Values read from the file for settings not bound (yet); kept and written back.</summary>
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        bool _loading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            lock (Open) Open.Add(new WeakReference<ConfigFile>(this));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The entry already bound under this definition, or a new one taking the file's value if it has one.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) {
            if (!TypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{configDefinition} is already bound as {existing.SettingType.Name}.");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            _order.Add(entry);
            if (_orphans.TryGetValue(configDefinition, out var text)) {
                _orphans.Remove(configDefinition);
                Quietly(() => entry.SetSerializedValue(text));
            }
            Changed();
            return entry;
        }

        /// <summary>
        /// A new game process: the files of an earlier session are no longer open, even while the garbage collector keeps them
        /// (SetWhileRunning would otherwise set a setting of a dead session's file).
        /// </summary>
        internal static void CloseAll() {
            lock (Open) Open.Clear();
        }

        /// <summary>Sets a bound setting of any open file from its text, as a configuration manager does while the game runs.</summary>
        internal static string SetWhileRunning(string section, string key, string value) {
            lock (Open)
                foreach (var reference in Open)
                    if (reference.TryGetTarget(out var file) && file._entries.TryGetValue(new ConfigDefinition(section, key), out var entry)) {
                        entry.SetSerializedValue(value);
                        return $"[{section}] {key} = {entry.GetSerializedValue()} ({Path.GetFileName(file.ConfigFilePath)})";
                    }
            return $"no setting [{section}] {key} is bound";
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>Forgets a setting, so the next Save leaves it out.</summary>
        public bool Remove(ConfigDefinition key) {
            if (!_entries.TryGetValue(key, out var entry)) return false;
            _entries.Remove(key);
            _order.Remove(entry);
            return true;
        }

        /// <summary>Reads the file: bound settings take its values, the others are kept as orphans.</summary>
        public void Reload() {
            _orphans.Clear();
            var section = "";
            Quietly(() => {
                foreach (var raw in File.ReadAllLines(ConfigFilePath)) {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    var split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    var value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            });
        }

        /// <summary>Writes every setting and orphan, sections in name order, each setting after its description.</summary>
        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            if (_owner != null) {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            }
            var rows = _order.Select(e => (Definition: e.Definition, Entry: e, Value: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
            foreach (var section in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var row in section) {
                    row.Entry?.WriteDescription(text);
                    text.Append(row.Definition.Key).Append(" = ").AppendLine(row.Value).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void Changed() {
            if (SaveOnConfigSet && !_loading) Save();
        }

        void Quietly(Action action) {
            var was = _loading;
            _loading = true;
            try { action(); }
            finally { _loading = was; }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _order.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A key with optional modifiers, written "C + LeftShift".</summary>
    public struct KeyboardShortcut {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) {
            _keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        /// <summary>
        /// Only the main key is exposed in this stub. BepInEx's KeyboardShortcut also offers
        /// Modifiers and the IsDown, IsPressed and IsUp input checks.
        /// </summary>
        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", _keys);

        public static KeyboardShortcut Deserialize(string str) {
            // A name that is not a KeyCode throws here, and SetSerializedValue then logs it and
            // keeps the old value. BepInEx's Deserialize catches the error itself, logs it and
            // returns Empty.
            var keys = str.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 || keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// <summary>The text form of setting values: invariant numbers, lower-case booleans, enum names, RRGGBBAA colours, escaped strings.</summary>
    static class TypeConverter {
        /// <summary>
        /// This stub accepts fewer types than BepInEx. Decimal, which is not a primitive, and
        /// Unity's Vector2, Vector3, Vector4 and Quaternion are refused here, though BepInEx
        /// converts them.
        /// </summary>
        internal static bool CanConvert(Type type) => type.IsEnum || type == typeof(string) || type == typeof(Color) ||
            type == typeof(KeyboardShortcut) || type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type);

        internal static string Serialize(object value, Type type) {
            switch (value) {
                case string s: return Escape(s);
                case bool b: return b ? "true" : "false";
                case Color c: return ColorUtility.ToHtmlStringRGBA(c);
                case KeyboardShortcut k: return k.Serialize();
                case Enum e: return e.ToString();
                case null: return "";
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static object Deserialize(string text, Type type) {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color))
                return ColorUtility.TryParseHtmlString("#" + text.Trim('#', '"', ' '), out var color) ? color : throw new FormatException($"\"{text}\" is not a colour");
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only backslash, newline, carriage return and tab are escaped here. BepInEx's converter
        /// also escapes quote marks and other control characters.
        /// </summary>
        static string Escape(string s) => s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");

        static string Unescape(string s) {
            var text = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++) {
                if (s[i] != '\\' || i + 1 == s.Length) { text.Append(s[i]); continue; }
                var c = s[++i];
                text.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return text.ToString();
        }
    }
}

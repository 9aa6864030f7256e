// Stand-in for BepInEx (not on this machine): only the members OdinsReclaim calls,
// plus what a host that loads the plug-in as BepInEx does needs (its Config and Logger).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the text given; BepInEx's own attribute parses it into a System.Version.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string guid)
        {
            DependencyGUID = guid;
        }
    }

    /// A plug-in component: its logger is named after the plug-in, its settings live in memory.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A plug-in class without the attribute still gets a logger here, named after the
            // class; BepInEx's own constructor throws in that case.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            // Nothing is read from or saved to disk here; BepInEx gives each plug-in a .cfg file
            // named after its GUID in its config folder.
            Config = new ConfigFile();
        }
    }
}

namespace BepInEx.Logging
{
    /// Writes each line to the console, as BepInEx's console shows it: "[Info   :OdinsReclaim] text".
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            // Goes straight to the console; BepInEx hands each entry to its log listeners, which
            // decide where it is written.
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// Settings in memory, found by section and key (case-insensitive).
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries =
            new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);

        private static string Id(string section, string key) => section + "\n" + key;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(Id(section, key), out ConfigEntryBase old))
            {
                if (old is ConfigEntry<T> same)
                    return same;
                throw new ArgumentException("[" + section + "] " + key + " is already bound as " + old.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries[Id(section, key)] = entry;
            return entry;
        }

        public IEnumerable<ConfigEntryBase> Values => _entries.Values;

        /// The setting under [section] key; the host sets it from text with SetSerializedValue.
        public ConfigEntryBase this[string section, string key]
        {
            get
            {
                if (_entries.TryGetValue(Id(section, key), out ConfigEntryBase entry))
                    return entry;
                throw new KeyNotFoundException("No setting [" + section + "] " + key);
            }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue is smaller than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }

        /// The value as the .cfg file writes it.
        public string GetSerializedValue() => TextConverter.ToText(BoxedValue, SettingType);

        /// Sets the value from .cfg text; bad text throws FormatException and leaves the value as it was.
        public void SetSerializedValue(string value) => BoxedValue = TextConverter.FromText(value, SettingType);

        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            DefaultValue = defaultValue;
            _value = Clamped(defaultValue);
        }

        /// Clamped to the acceptable range; SettingChanged is raised only when it really changes.
        public T Value
        {
            get => _value;
            set
            {
                T v = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(v, _value))
                    return;
                _value = v;
                // Only the entry's own event fires here; in BepInEx the ConfigFile also raises its
                // own SettingChanged and, when it saves on every set, writes the file.
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamped(T value)
        {
            var range = Description.AcceptableValues;
            return range == null ? value : (T)range.Clamp(value);
        }
    }

    /// A main key and the keys held with it.
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = mainKey == KeyCode.None
                ? new KeyCode[0]
                : (modifiers ?? new KeyCode[0]).Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        /// "Z + LeftControl": the main key, then the modifiers; "None" when empty.
        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        /// The other way round; throws FormatException for a key name it doesn't know.
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            // An unknown key name throws here; BepInEx's own Deserialize logs the error and
            // returns Empty instead.
            var keys = text.Split('+').Select(p => (KeyCode)TextConverter.FromText(p, typeof(KeyCode))).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// Value <-> .cfg text for the setting types the mod uses.
    internal static class TextConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static string ToText(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(Inv);
                case Vector2 v: return v.x.ToString(Inv) + ", " + v.y.ToString(Inv);
                case Color c: return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
                case IFormattable f: return f.ToString(null, Inv);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            string t = (text ?? "").Trim();
            try
            {
                if (type == typeof(string)) return text ?? "";
                if (type == typeof(bool)) return bool.Parse(t);
                if (type == typeof(int)) return int.Parse(t, NumberStyles.Integer, Inv);
                if (type == typeof(float)) return float.Parse(t, NumberStyles.Float, Inv);
                if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(t);
                if (type.IsEnum)
                {
                    // By name only: a number would be accepted by Enum.Parse whatever it is
                    if (t.Length == 0 || char.IsDigit(t[0]) || t[0] == '-' || t.Contains(','))
                        throw new FormatException();
                    return Enum.Parse(type, t, true);
                }
                if (type == typeof(Vector2))
                {
                    string[] p = t.Trim('(', ')').Split(',');
                    if (p.Length != 2) throw new FormatException();
                    return new Vector2(float.Parse(p[0].Trim(), NumberStyles.Float, Inv),
                        float.Parse(p[1].Trim(), NumberStyles.Float, Inv));
                }
                if (type == typeof(Color))
                {
                    string h = t.TrimStart('#');
                    if ((h.Length != 6 && h.Length != 8) || !h.All(Uri.IsHexDigit)) throw new FormatException();
                    float Part(int i) => int.Parse(h.Substring(i * 2, 2), NumberStyles.HexNumber, Inv) / 255f;
                    return new Color(Part(0), Part(1), Part(2), h.Length == 8 ? Part(3) : 1f);
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                string kind = type == typeof(float) ? "number" : type == typeof(int) ? "whole number"
                    : type == typeof(bool) ? "true/false" : type.Name;
                throw new FormatException("'" + text + "' is not a valid " + kind, e);
            }
            throw new NotSupportedException("No text form for settings of type " + type.Name);
        }

        private static string Hex(float channel)
        {
            int n = (int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
            return n.ToString("X2", Inv);
        }
    }
}

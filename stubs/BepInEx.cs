// Stand-in for the BepInEx mod loader: the plug-in base class, its log written to the console and its config file
// read from BepInEx/config/<GUID>.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPluginAttribute info = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // "Section/Key" to the text after the '='.
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// Only reads the file: this stub never creates or writes it, unlike BepInEx, which saves
        /// bound entries with their defaults.
        /// </summary>
        public ConfigFile(string path)
        {
            string section = string.Empty;
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (equals > 0 && !line.StartsWith("#"))
                {
                    _values[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Each call builds a new entry, so binding one key twice gives two unlinked entries, where
        /// BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = _values.TryGetValue(section + "/" + key, out string text) ? (T)Parse(typeof(T), text) : defaultValue;
            return new ConfigEntry<T>(value, configDescription.AcceptableValues);
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }

            if (type == typeof(float))
            {
                return float.Parse(text, CultureInfo.InvariantCulture);
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            // Colours are written as hex RRGGBBAA.
            uint rgba = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber);
            return new Color((rgba >> 24) / 255f, (rgba >> 16 & 0xFF) / 255f, (rgba >> 8 & 0xFF) / 255f, (rgba & 0xFF) / 255f);
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it on the entry.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks that MinValue is below MaxValue, whereas BepInEx throws an
        /// ArgumentException unless it is.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;

        internal ConfigEntry(T value, AcceptableValueBase acceptable)
        {
            _acceptable = acceptable;
            _value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (!EqualityComparer<T>.Default.Equals(_value, clamped))
                {
                    _value = clamped;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private T Clamp(T value) => _acceptable == null ? value : (T)_acceptable.Clamp(value);
    }
}

// Stand-in for the mod loader BepInEx: the plug-in attribute, the plug-in base class with its
// settings file and log source, and the settings types that the plug-in binds.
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
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;
        /// <summary>
        /// This stub drops the version argument, whereas BepInEx parses it and keeps it as the
        /// plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        protected ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        // "Section.Key" to the text after '=' in the file.
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith("#"))
                    values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>
        /// When a key is missing from the file, this stub returns the default and never writes the
        /// file, unlike BepInEx, which adds the entry and saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            string text;
            T value = values.TryGetValue(section + "." + key, out text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            if (description.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);
            return new ConfigEntry<T>(value);
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Here the setter is private, while BepInEx lets the plug-in assign Value, which saves the
        /// setting and raises SettingChanged.
        /// </summary>
        public T Value { get; private set; }
        public ConfigEntry(T value) { Value = value; }
    }

    public sealed class ConfigDescription
    {
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            return max.CompareTo(value) < 0 ? max : value;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string sourceName) { name = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + name + "] " + data); }
    }
}

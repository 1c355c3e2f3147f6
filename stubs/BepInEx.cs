// Stand-in for BepInEx, the plug-in loader, which can't be had here: only the members that the
// plug-in and the host example call. A plug-in gets a console logger named after it and its config
// file BepInEx/config/<GUID>.cfg under the working folder, read as [Section] / Key = Value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// BepInPlugin only stores what it is given; Name and GUID are read reflectively by the
    /// BaseUnityPlugin constructor to name the logger and the config file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is ignored here, so load order is never affected, unlike BepInEx,
        /// which keeps it and loads a plug-in after the plug-ins it depends on.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This stub writes straight to the console, whereas BepInEx hands each log event to its
        /// registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // "Section.Key" -> the value's text in the file
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        /// <summary>
        /// This stub only reads an existing file and never creates or saves one, unlike BepInEx,
        /// whose ConfigFile writes bound entries with their defaults back to disk.
        /// </summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#"))
                    m_values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (m_values.TryGetValue(section + "." + key, out string text))
                entry.Value = typeof(T) == typeof(Color) ? (T)(object)ParseColor(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }

        // Hex RRGGBB or RRGGBBAA.
        private static Color ParseColor(string text)
        {
            string hex = text.TrimStart('#');
            uint v = Convert.ToUInt32(hex.Length == 6 ? hex + "FF" : hex, 16);
            return new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T m_value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
            Value = defaultValue;
        }

        public T DefaultValue { get; }
        public ConfigDescription Description { get; }

        public T Value
        {
            get => m_value;
            set => m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them on the description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

// Stand-in for the BepInEx 6 loader (BepInEx.Core and BepInEx.Unity.Mono), which can't be had here:
// the plugin attributes, Paths, a plugin's Config and Logger, and the settings file, with only the
// members the plugin calls. Harmony itself is the real Lib.Harmony package; UnpatchSelf, which only
// the loader's Harmony build has, is a small extension at the end.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string guid) { IncompatibilityGUID = guid; }
    }

    /// <summary>Folders the loader works in; the host sets them before it loads a plugin.</summary>
    public static class Paths
    {
        /// <summary>
        /// Both paths have public setters here so the host can fill them; in BepInEx the loader
        /// sets them at startup and plugins can only read them.
        /// </summary>
        public static string ManagedPath { get; set; }
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Unity.Mono
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console, as the loader's console log does.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console; in BepInEx a log source hands each entry to the
        /// registered log listeners instead.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + " : " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub does not check that the minimum is below the maximum; BepInEx throws an
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Text(MinValue) + " to " + ConfigFile.Text(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Serialized(bool defaultValue);
        internal abstract void Deserialize(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T defaultValue;
        /// <summary>
        /// A plain property here, whereas BepInEx clamps an assigned value to the acceptable
        /// values, raises SettingChanged and saves the file.
        /// </summary>
        public T Value { get; set; }

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; Description = description;
            this.defaultValue = defaultValue; Value = defaultValue;
        }
        internal override string Serialized(bool defaultValue) => ConfigFile.Text(defaultValue ? this.defaultValue : Value);
        /// <summary>
        /// Only FormatException is caught, so an InvalidCastException or OverflowException from
        /// Convert.ChangeType escapes, whereas BepInEx catches any parse failure and logs a
        /// warning.
        /// </summary>
        internal override void Deserialize(string text)
        {
            // Like the loader, a value that doesn't parse leaves the entry as it was.
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    /// <summary>
    /// A .cfg file of sections and "Key = value" lines. Bind writes keys the file lacks with their
    /// defaults and descriptions; Reload reads the file again into every bound entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, while BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (values.TryGetValue(section + "\n" + key, out string text)) entry.Deserialize(text);
            else Save();
            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase entry in entries)
                if (values.TryGetValue(entry.Section + "\n" + entry.Key, out string text)) entry.Deserialize(text);
        }

        private void Read()
        {
            values.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && split > 0)
                    values[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>
        /// Keys read from the file but never bound are dropped when this stub saves, whereas
        /// BepInEx writes them back as orphaned entries.
        /// </summary>
        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.Append("[" + section.Key + "]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("\n## " + entry.Description.Description + "\n");
                    text.Append("# Setting type: " + entry.GetType().GetGenericArguments()[0].Name + "\n");
                    text.Append("# Default value: " + entry.Serialized(true) + "\n");
                    if (entry.Description.AcceptableValues != null)
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString() + "\n");
                    text.Append(entry.Key + " = " + entry.Serialized(false) + "\n");
                }
                text.Append("\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Text(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes every patch that this Harmony instance's id made, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

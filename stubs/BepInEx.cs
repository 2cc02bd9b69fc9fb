// Stand-in for the BepInEx plugin loader, written for this mod: only the members that the mod, the
// example and the tests call. Chainloader adds each plugin of an assembly to a scene object, as
// BepInEx does; a plugin's config file is BepInEx/config/<GUID>.cfg under the game folder (the
// working directory), read when the plugin is made and written again with each bound entry; its
// logger prints "[Level: Source] message" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is neither used nor kept in this stub; in BepInEx the attribute parses it into
        /// its Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is dropped, so nothing here checks or orders plugins by it, unlike
        /// BepInEx's loader.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx takes the folder of the game executable as the root; this stub takes the working
        /// directory.
        /// </summary>
        public static string GameRootPath => Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each plugin class of the assembly to one scene object, which runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            return assembly.GetTypes()
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin)))
                .Select(type => (BaseUnityPlugin)manager.AddComponent(type))
                .ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info: {source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error: {source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        /// <summary>
        /// No check is made that the minimum is below the maximum, unlike BepInEx, which throws for
        /// such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) => max.CompareTo(value) < 0 ? max : min.CompareTo(value) > 0 ? min : value;

        public override string ToDescriptionString() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", min, max);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDescription description;
        internal string defaultText;
        internal abstract string Text { get; set; }

        internal static string Write(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get => value;
            set => this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }

        internal override string Text
        {
            get => Write(value);
            set
            {
                // A value that does not parse keeps the default.
                try
                {
                    Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception exception) when (exception is FormatException || exception is OverflowException)
                {
                }
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<(string Section, string Key)> order = new List<(string, string)>();
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    var key = (section, line.Substring(0, split).Trim());
                    if (!read.ContainsKey(key)) order.Add(key);
                    read[key] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binds an entry to the value in the file, or the default when there is none, and writes the
        /// file again. Binding a key twice gives the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T> { description = configDescription, defaultText = ConfigEntryBase.Write(defaultValue) };
            entry.Value = defaultValue;
            if (read.TryGetValue((section, key), out var text)) entry.Text = text;
            else order.Add((section, key));
            entries.Add((section, key), entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in order.Select(item => item.Section).Distinct())
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var key in order.Where(item => item.Section == section).Select(item => item.Key))
                {
                    var value = read.TryGetValue((section, key), out var unbound) ? unbound : null;
                    if (entries.TryGetValue((section, key), out var entry))
                    {
                        text.Append("## ").AppendLine(entry.description.Description);
                        text.Append("# Default value: ").AppendLine(entry.defaultText);
                        if (entry.description.AcceptableValues != null) text.AppendLine(entry.description.AcceptableValues.ToDescriptionString());
                        value = entry.Text;
                    }
                    text.Append(key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}

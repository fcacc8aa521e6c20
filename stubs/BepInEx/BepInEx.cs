// Stand-in for the BepInEx mod loader: plug-in attributes, config files and logging, as far as the mod and the host use them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name;
        /// <summary>
        /// The version argument is dropped in this stub, where BepInEx parses it and keeps it on
        /// the attribute as a Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored, so this stub enforces no load order and no missing-dependency
        /// check, both of which the BepInEx chainloader performs.
        /// </summary>
        public BepInDependency(string guid) { }
    }

    public static class Paths
    {
        static string configPath;
        public static string ConfigPath { get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); set => configPath = value; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

// BepInEx ships HarmonyX, whose Harmony instances can undo their own patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        /// <summary>
        /// This stub does not check the bounds, where BepInEx throws an ArgumentException when the
        /// minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped in this stub, where BepInEx keeps them on the description so that
        /// tools such as configuration managers can read them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; set; }
        public static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T Value { get => value; set => this.value = (T)(Description.AcceptableValues?.Clamp(value) ?? value); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // Keeps one entry per section and key; reads the .cfg file when it is there and writes the entries back with their defaults when it is not.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> saved = new();
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var at and > 0) saved[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (saved.TryGetValue((section, key), out var text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                    lines.AddRange(new[] { "", "## " + e.Description.Description, $"# Default value: {ConfigEntryBase.Format(e.DefaultValue)}", $"{e.Key} = {ConfigEntryBase.Format(e.BoxedValue)}" });
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

// Stand-in for BepInEx 5: the plugin attribute, the plugin base class, its log and config file, and
// HarmonyX's Harmony.UnpatchSelf, which BepInEx ships and the Lib.Harmony package lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib {
    public static class HarmonyX {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        /// <summary>
        /// Version is dropped in this stub; BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        private readonly string name;
        public ManualLogSource(string sourceName) { name = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{name}] {data}");
    }
}

namespace BepInEx.Configuration {
    // Reads "key = value" lines under "[section]" headers; every Bind writes all bound entries back.
    public sealed class ConfigFile {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Text)> bound = new List<(string, string)>();

        public ConfigFile(string path) {
            this.path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0]) {
                var parts = line.Trim().Split('=', 2);
                if (line.Trim().StartsWith('[')) { section = line.Trim().Trim('[', ']'); }
                else if (parts.Length == 2 && !parts[0].StartsWith('#')) { read[(section, parts[0].Trim())] = parts[1].Trim(); }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) {
            var value = read.TryGetValue((section, key), out var text) ?
                (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            if (description.AcceptableValues != null) { value = (T)description.AcceptableValues.Clamp(value); }
            // Binding the same key twice adds a second entry in this stub, while BepInEx returns
            // the entry already bound.
            bound.Add((section, $"# {description.Description}\n{key} = {value}\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, bound.GroupBy(e => e.Section).SelectMany(g => g.Select(e => e.Text).Prepend($"[{g.Key}]")));
            return new ConfigEntry<T> { Value = value };
        }
    }

    public sealed class ConfigEntry<T> {
        /// <summary>
        /// The setter is internal in this stub; in BepInEx any code can set Value, and setting it
        /// saves the file.
        /// </summary>
        public T Value { get; internal set; }
    }

    public sealed class ConfigDescription {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}

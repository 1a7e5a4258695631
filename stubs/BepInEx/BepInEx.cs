// Stand-in for the BepInEx 5 loader: plugin attributes, BaseUnityPlugin, config files, logging and
// the chainloader's plugin list. Not BepInEx: only the members the plugin and the example call.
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        /// <summary>Stand-in only: an entry for Chainloader.PluginInfos.</summary>
        public PluginInfo(BepInPlugin metadata, string location) { Metadata = metadata; Location = location; }
    }

    public static class Paths
    {
        /// <summary>Set by the example before plugins load.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin has no BepInPlugin attribute.");
            Info = new PluginInfo(metadata, GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID; filled by the example.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Stand-in only: every line any source writes.</summary>
        public static event Action<string> Written;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        /// <summary>
        /// Each line goes straight to the console and to Written in this stub; BepInEx instead
        /// hands log entries to its registered listeners.
        /// </summary>
        void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Written?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped in this stub; BepInEx keeps them in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// The default value is dropped here and there is no DefaultValue property; BepInEx's
        /// ConfigEntryBase keeps it as DefaultValue.
        /// </summary>
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        /// <summary>Sets the value from its text form, as written in a .cfg file.</summary>
        public void SetSerializedValue(string value) => BoxedValue = Convert(value, SettingType);

        internal static object Convert(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description)
        {
            value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T ClampValue(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> fileValues = new Dictionary<ConfigDefinition, string>();

        /// <summary>Reads the file's [Section] and Key = Value lines, if it exists.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            // saveOnInit is ignored and this stub never writes a file; BepInEx's ConfigFile saves
            // a new file when saveOnInit is set and by default saves again after each Bind.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) fileValues[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public IEnumerable<ConfigDefinition> Keys => entries.Keys.ToList();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            // A value in the file that does not parse leaves the default, as BepInEx does.
            if (fileValues.TryGetValue(definition, out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception) { }
            }
            entries[definition] = entry;
            return entry;
        }
    }
}

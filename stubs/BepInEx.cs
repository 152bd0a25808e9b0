// Stand-in for the BepInEx loader: the plug-in attributes and base class, a chainloader that loads the
// plug-in types it is given in that order, config files that keep their values on disk, and log
// sources that write to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads the plug-ins in the order given: each one's info is registered first, then it is added to
        /// the manager object, which runs its Awake. A plug-in whose Awake fails is dropped again.
        /// </summary>
        public static void Load(IEnumerable<Type> pluginTypes)
        {
            manager ??= new GameObject("BepInEx_Manager");
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                PluginInfo info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
                catch (TargetInvocationException ex)
                {
                    PluginInfos.Remove(metadata.GUID);
                    log.LogError($"Error loading [{metadata.Name}]: {ex.InnerException}");
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Values read from the file, by "Section.Key", until their setting is bound.
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith('#') && equals > 0)
                {
                    saved[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// A setting that is not bound gives null in this stub, which Program.Set relies on;
        /// BepInEx's indexer instead throws KeyNotFoundException for it.
        /// </summary>
        public ConfigEntryBase this[string section, string key] =>
            entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            if (saved.TryGetValue(section + "." + key, out string value))
            {
                entry.SetSerializedValue(value);
            }

            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder()
                .AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}")
                .AppendLine($"## Plugin GUID: {owner.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine()
                        .AppendLine("## " + entry.Description)
                        .AppendLine("# Setting type: " + entry.SettingType.Name)
                        .AppendLine("# Default value: " + entry.Serialize(entry.DefaultValue))
                        .AppendLine(entry.Key + " = " + entry.Serialize(entry.BoxedValue));
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType,
            object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public event EventHandler SettingChanged;

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Text that the converter cannot read throws here. In BepInEx, SetSerializedValue catches
        /// the failure, logs a warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value);

        internal string Serialize(object value) =>
            TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(value);

        // Every change is written to the file at once, then told to the listeners.
        protected void OnSettingChanged()
        {
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (!EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    this.value = value;
                    OnSettingChanged();
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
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

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

// Stand-in for the BepInEx mod loader (BepInEx.dll): the plug-in attribute and base class, an
// in-memory config file and a log that prints to the console. Only the members that FlatHoe and
// its example call; the host loads the plug-in itself.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        /// <summary>An entry by its key, whatever its section.</summary>
        public ConfigEntryBase this[string key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            _entries[key] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; set; }

        /// <summary>A value as the config file writes it: a number in invariant culture, true or false, an enum name.</summary>
        public void SetSerializedValue(string value)
        {
            var type = BoxedValue.GetType();
            BoxedValue = type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_source}] {data}");
    }
}

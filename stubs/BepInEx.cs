// Stand-in for BepInEx (the mod loader, which no registry here serves): what PlayerPinSnap calls
// and a host needs to drive it. Settings live in memory, log lines go to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string Name;

        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public readonly ConfigFile Config = new ConfigFile();
        protected readonly ManualLogSource Logger;

        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Bound values live only in this dictionary, unlike BepInEx, where a ConfigFile also reads and
    /// saves its entries in a .cfg file.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>A section and key that are bound already give that same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (!_entries.TryGetValue((section, key), out var entry))
            {
                _entries[(section, key)] = entry = new ConfigEntry<T> { _range = description._range, Value = defaultValue };
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        internal AcceptableValueBase _range;
        private T _value;

        /// <summary>A value outside the range is clamped into it.</summary>
        public T Value
        {
            get { return _value; }
            // Setting a value raises no event here, unlike BepInEx's ConfigEntry, which raises
            // SettingChanged.
            set { _value = _range == null ? value : (T)_range.Clamp(value); }
        }
    }

    public class ConfigDescription
    {
        internal readonly AcceptableValueBase _range;

        public ConfigDescription(string description, AcceptableValueBase range = null) { _range = range; }
    }

    public class AcceptableValueBase
    {
        internal Func<object, object> Clamp;
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T min, T max)
        {
            Clamp = value => ((T)value).CompareTo(min) < 0 ? min : ((T)value).CompareTo(max) > 0 ? max : value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(string data) { Console.WriteLine("[Info: " + _name + "] " + data); }

        public void LogWarning(string data) { Console.WriteLine("[Warning: " + _name + "] " + data); }

        public void LogError(string data) { Console.WriteLine("[Error: " + _name + "] " + data); }
    }
}

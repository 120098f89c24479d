// 替身：代替 BepInEx 加载器（插件基类、特性、配置、日志、Chainloader）。配置只存在内存中。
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped, and this stub's loader does no ordering by dependency,
        /// unlike BepInEx's chainloader; load order comes only from the order of LoadPlugin calls.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    /// <summary>已加载插件的登记项（这里只看登没登记）</summary>
    public class PluginInfo { }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;
        /// <summary>已加载的插件，按 GUID</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        /// <summary>替身自有：像加载器那样先登记插件，再把插件类型挂到管理对象上（Awake 随即执行）</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (_manager == null) _manager = new GameObject("BepInEx_Manager");
            PluginInfos[pluginType.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo();
            return (BaseUnityPlugin)_manager.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + _source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + _source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        public ConfigEntryBase this[string section, string key] { get { return _entries[(section, key)]; } }
        /// <summary>
        /// Binding the same section and key again replaces the entry with a fresh one at its
        /// default value; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(configDescription, defaultValue);
            _entries[(section, key)] = entry;
            return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        /// <summary>配置管理器用：从文本设置</summary>
        public void SetSerializedValue(string value)
        {
            // Convert.ChangeType throws on enum types and on text that does not parse; BepInEx
            // converts through its TOML converters and logs a warning instead of throwing.
            BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigDescription description, T defaultValue)
        {
            Description = description;
            _value = defaultValue;
        }
        public T Value
        {
            get { return _value; }
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override Type SettingType { get { return typeof(T); } }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }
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
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}

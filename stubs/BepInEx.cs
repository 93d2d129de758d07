// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap, BepInEx.Logging), which can't be had here.
// A ConfigFile really stores its entries and saves/reloads them as "[Section]" / "Key = value" lines.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency and SoftDependency exist here, and nothing in this stub reads Flags,
        /// whereas the BepInEx chainloader uses them to decide load order and whether a missing
        /// dependency blocks loading.
        /// </summary>
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        /// <summary>
        /// The minimum version is dropped here, whereas BepInEx keeps it, and its chainloader skips
        /// a plug-in whose dependency is older.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// These point under the system temp folder in this stub, whereas BepInEx places them under
        /// the game's install folder.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "plugins");
    }

    public static class ThreadingHelper
    {
        /// <summary>Queues calls from other threads for the main thread, which runs them at its next frame.</summary>
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThreadQueue();
        private static readonly System.Collections.Concurrent.ConcurrentQueue<(Delegate method, object[] args)> Queued = new System.Collections.Concurrent.ConcurrentQueue<(Delegate, object[])>();

        // For the host's frame loop, on the main thread.
        internal static void RunQueued()
        {
            while (Queued.TryDequeue(out var call)) call.method.DynamicInvoke(call.args);
        }

        private sealed class MainThreadQueue : ISynchronizeInvoke
        {
            /// <summary>
            /// This is always true here, so Invoke and BeginInvoke queue the call even on the main
            /// thread and return null at once. The BepInEx object reports false on the main thread,
            /// and its Invoke waits for the call and returns its result.
            /// </summary>
            public bool InvokeRequired => true;
            public IAsyncResult BeginInvoke(Delegate method, object[] args) { Queued.Enqueue((method, args)); return null; }
            public object EndInvoke(IAsyncResult result) => null;
            public object Invoke(Delegate method, object[] args) { Queued.Enqueue((method, args)); return null; }
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            // A class without BepInPlugin falls back to its type name here for the log source and
            // the .cfg file, whereas BepInEx refuses to construct such a plug-in.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; } = string.Empty;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Stays empty here unless a host fills it, whereas the BepInEx chainloader lists every
        /// loaded plug-in by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>Every logged line ("[Level: Source] text"), so a host can read what was logged.</summary>
        public static List<string> Lines { get; } = new List<string>();
        public static event Action<ManualLogSource, LogLevel, object> LogEvent;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Write(ManualLogSource source, LogLevel level, object data)
        {
            string line = "[" + level + ": " + source.SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
            LogEvent?.Invoke(source, level, data);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? string.Empty; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that the minimum is below the maximum, which BepInEx makes in this constructor
        /// by throwing ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty or null list is accepted here, whereas BepInEx throws. With an empty list,
        /// Clamp passes any value through unchanged and IsValid rejects every value.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) => AcceptableValues = acceptableValues;
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues.Length > 0 ? AcceptableValues[0] : value;
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(UnityEngine.KeyCode mainKey, params UnityEngine.KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new UnityEngine.KeyCode[0]; }
        public UnityEngine.KeyCode MainKey { get; }
        public IEnumerable<UnityEngine.KeyCode> Modifiers { get; }
        public static KeyboardShortcut Empty => new KeyboardShortcut(UnityEngine.KeyCode.None);
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Enumerable.Empty<UnityEngine.KeyCode>()));
        /// <summary>
        /// An unknown key name makes Enum.Parse throw here, and SetSerializedValue turns that into
        /// a warning. BepInEx instead logs the error and returns Empty, and it also accepts
        /// separators other than '+'.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            UnityEngine.KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (UnityEngine.KeyCode)Enum.Parse(typeof(UnityEngine.KeyCode), k.Trim())).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.Deserialize(text, SettingType); }
            catch (Exception e) { Logging.Logger.Write(ConfigFile.Log, LogLevel.Warning, "Config value of " + Definition + " could not be read: " + e.Message); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => _value = ClampValue(defaultValue);
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Config");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out string text)) { entry.SetSerializedValue(text); _orphans.Remove(definition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            bool found = _entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e);
            entry = e as ConfigEntry<T>;
            return found && entry != null;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            var all = _entries.ToDictionary(p => p.Key, p => p.Value.GetSerializedValue());
            foreach (var orphan in _orphans) all[orphan.Key] = orphan.Value;
            foreach (var section in all.GroupBy(p => p.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var pair in section)
                {
                    // Only the description is written above each key in this stub; BepInEx also
                    // writes comment lines for the setting type, its default value and its
                    // acceptable values.
                    if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry) && entry.Description.Description.Length > 0)
                        lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                    lines.Add(pair.Key.Key + " = " + pair.Value);
                }
                lines.Add(string.Empty);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
            finally { SaveOnConfigSet = save; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        internal static string Serialize(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            // A bool is not IFormattable, so it is written as "True" or "False" here, whereas
            // BepInEx writes it in lower case; Convert.ChangeType reads either form back.
            return value.ToString().Replace("\n", "\\n");
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\n", "\n");
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

// Placeholders for other groups' types, to be removed when they land
namespace UnityEngine
{
    /// <summary>
    /// Only these three keys exist here, unlike Unity's full KeyCode, so Enum.Parse of any other
    /// key name throws.
    /// </summary>
    public enum KeyCode { None = 0, E = 101, F = 102 }
}

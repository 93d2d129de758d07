// Stand-in for the config synchronisation library (ServerSync), which can't be had here.
// Instances with the same Name in one process carry values between each other: a server instance publishes
// its synced values (and, while its locking entry is on, its synced config entries) to the client instances.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    public class SyncedConfigEntry<T>
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
        public ConfigEntry<T> SourceConfig { get; }
        public ConfigEntryBase BaseConfig => SourceConfig;
        /// <summary>The entry's own value, kept while the server's value is in force.</summary>
        public object LocalBaseValue;
        public bool SynchronizedConfig = true;
        public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }
    }

    public abstract class CustomSyncedValueBase
    {
        protected CustomSyncedValueBase(ConfigSync configSync, string identifier) { ConfigSync = configSync; Identifier = identifier; }
        public ConfigSync ConfigSync { get; }
        public string Identifier { get; }
        public abstract object BoxedValue { get; set; }
        public event Action ValueChanged;
        protected void Changed() { ValueChanged?.Invoke(); ConfigSync.Publish(); }
    }

    public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        private T _value;
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier)
        { _value = value; configSync.AddCustomValue(this); }
        public T Value { get => _value; set { if (Equals(_value, value)) return; _value = value; Changed(); } }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigSync
    {
        private static readonly List<ConfigSync> Instances = new List<ConfigSync>();
        private readonly List<(ConfigEntryBase entry, Func<bool> synced, Action<object> setLocal, Func<object> getLocal)> _entries = new List<(ConfigEntryBase, Func<bool>, Action<object>, Func<object>)>();
        private readonly List<CustomSyncedValueBase> _values = new List<CustomSyncedValueBase>();
        private ConfigEntryBase _lockingEntry;
        private bool _isSourceOfTruth = true;
        private bool _publishing;

        public ConfigSync(string name) { Name = name; lock (Instances) Instances.Add(this); }
        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        /// <summary>A server instance publishes to the client instances with the same Name. It follows the game's
        /// role unless set, as one process may hold both a server and a client instance.</summary>
        public bool IsServer { get => _isServer ?? ZNet.instance != null && ZNet.instance.IsServer(); set => _isServer = value; }
        private bool? _isServer;
        public bool IsLocked => _lockingEntry != null && Convert.ToInt64(_lockingEntry.BoxedValue) != 0;
        public bool IsSourceOfTruth
        {
            get => _isSourceOfTruth;
            set { if (_isSourceOfTruth == value) return; _isSourceOfTruth = value; SourceOfTruthChanged?.Invoke(value); }
        }
        public event Action<bool> SourceOfTruthChanged;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add((configEntry, () => synced.SynchronizedConfig, v => synced.LocalBaseValue = v, () => synced.LocalBaseValue));
            configEntry.SettingChanged += (_, _) => Publish();
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            _lockingEntry = lockingConfig;
            lockingConfig.SettingChanged += (_, _) => Publish();
            return new SyncedConfigEntry<T>(lockingConfig);
        }

        internal void AddCustomValue(CustomSyncedValueBase value)
        {
            // A value made again under a name (a plug-in started anew) takes the name over.
            _values.RemoveAll(v => v.Identifier == value.Identifier);
            _values.Add(value);
        }

        /// <summary>Sends this server instance's values to every client instance with the same Name.</summary>
        public void Publish()
        {
            if (!IsServer || _publishing) return;
            _publishing = true;
            try
            {
                List<ConfigSync> clients;
                lock (Instances) clients = Instances.Where(i => i != this && !i.IsServer && i.Name == Name).ToList();
                foreach (ConfigSync client in clients) client.Receive(this);
            }
            finally { _publishing = false; }
        }

        private void Receive(ConfigSync server)
        {
            IsSourceOfTruth = false;
            foreach (CustomSyncedValueBase value in server._values)
                if (_values.FirstOrDefault(v => v.Identifier == value.Identifier) is CustomSyncedValueBase mine) mine.BoxedValue = value.BoxedValue;
            bool locked = server.IsLocked;
            foreach (var own in _entries)
            {
                var theirs = server._entries.FirstOrDefault(e => e.entry.Definition.Equals(own.entry.Definition));
                if (theirs.entry == null || !own.synced()) continue;
                if (locked)
                {
                    if (own.getLocal() == null) own.setLocal(own.entry.BoxedValue);
                    own.entry.BoxedValue = theirs.entry.BoxedValue;
                }
                else if (own.getLocal() is object local) { own.entry.BoxedValue = local; own.setLocal(null); }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using EvvoNia.Crestron.Licensing;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// The driver's key-value store: one JSON file in its data folder, rewritten whole on every
    /// change, so what is set survives a restart of the driver.
    /// </summary>
    internal sealed class DriverStore : ILicenseStore
    {
        private readonly string _path;
        private readonly object _lock = new object();
        private readonly Dictionary<string, object> _values;

        public DriverStore(string path)
        {
            _path = path;
            _values = File.Exists(path) ? MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object> : null;
            if (_values == null) _values = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        public string Get(string key)
        {
            lock (_lock) return JsonExtensions.Str(_values, key);
        }

        public void Set(string key, string value)
        {
            lock (_lock)
            {
                _values[key] = value;
                var temp = _path + ".tmp";
                File.WriteAllText(temp, MiniJson.Serialize(_values));
                File.Move(temp, _path, true);
            }
        }
    }
}

/*
 * Keeps named System.Threading timers for the licensing code, all guarded by a lock on the one
 * dictionary. A one-shot timer removes its own entry just before its callback runs, so IsRunning
 * reads false inside the callback and the callback may start the same name again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EvvoNia.Crestron.Licensing;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>The driver's named timers, on the machine's clock.</summary>
    internal sealed class DriverScheduler : ILicenseScheduler
    {
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

        public DateTime UtcNow { get { return DateTime.UtcNow; } }

        /// <summary>A timer started again under the same name replaces the first.</summary>
        public void Start(string name, TimeSpan interval, bool repeat, Action callback)
        {
            lock (_timers)
            {
                Stop(name);
                Timer timer = null;
                // The timer is created stopped and armed only once stored, so a short interval
                // cannot fire before its entry exists; the t == timer test keeps a late one-shot
                // from removing a newer timer started under the same name.
                timer = new Timer(delegate
                {
                    if (!repeat) lock (_timers) if (_timers.TryGetValue(name, out var t) && t == timer) _timers.Remove(name);
                    // The callback runs outside the lock on a thread-pool thread, and a repeating
                    // timer stays registered between runs.
                    callback();
                }, null, Timeout.Infinite, Timeout.Infinite);
                _timers[name] = timer;
                timer.Change(interval, repeat ? interval : Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop(string name)
        {
            lock (_timers)
            {
                if (!_timers.TryGetValue(name, out var timer)) return;
                timer.Dispose();
                _timers.Remove(name);
            }
        }

        public bool IsRunning(string name)
        {
            lock (_timers) return _timers.ContainsKey(name);
        }

        public void Dispose()
        {
            lock (_timers)
            {
                foreach (var t in _timers.Values) t.Dispose();
                _timers.Clear();
            }
        }
    }
}

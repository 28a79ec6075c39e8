/*
 * Acts as the root entity the host talks to: it builds the persisted store, the licence client and
 * the HmController, then mirrors the controller's system into child entities. Controller events
 * come in on other threads and are routed to children found by slot, while every change to the
 * system is saved and synced again under _childLock. Commands are gated by the licence verdict,
 * and a new Ok verdict starts a module search once the entity has started. Start brings up the
 * children before the licence, the controller and the daily timer; Stop takes down the timers and
 * the controller before the children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Crestron.Licensing;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// The platform entity: it owns the HmController, keeps the system in the driver's store,
    /// applies the configuration, and keeps one child entity per module, RF curtain and relay
    /// curtain, each reported to the host as a managed device.
    /// </summary>
    internal sealed class HmPlatformDriver : ReflectedDriverEntity, IConfigurationController
    {
        public const string PlatformId = "HomeManagerIp";
        private const string Manufacturer = "EvvoNia";
        private const string DailyCheckTimer = "dailyCheck";
        /// <summary>No licence server address ships with the driver: HM_LICENSE_URL names it.</summary>
        private const string DefaultLicenseUrl = "";

        private readonly DriverImplementationResources _resources;
        private readonly string _dataDir;
        private readonly SettingsStore _settings;
        private readonly object _childLock = new object();
        private readonly Dictionary<string, HmChildEntity> _children = new Dictionary<string, HmChildEntity>();
        private string _statusText = string.Empty;
        private string _modulesSummary = string.Empty;
        private string _discoveryState = string.Empty;

        public HmPlatformDriver(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(PlatformId)
        {
            _resources = resources;
            // An empty data directory falls back to the current directory; CreateDirectory does
            // nothing when the directory already exists.
            _dataDir = string.IsNullOrEmpty(args.DataDirectory) ? "." : args.DataDirectory;
            Directory.CreateDirectory(_dataDir);
            Store = new DriverStore(Path.Combine(_dataDir, "store.json"));
            _settings = new SettingsStore(Store, args.InstanceId, Log);
            // Scheduler is set by its property initializer, so it already exists here even though
            // it is declared further down.
            License = new LicenseClient(new CreationArgsLicenseHost(args), new HttpLicenseTransport(), Scheduler,
                Environment.GetEnvironmentVariable("HM_LICENSE_URL") ?? DefaultLicenseUrl, Log);
            // Attached before License.Start runs in Start, so no verdict the client reports is
            // missed.
            License.VerdictChanged += OnVerdictChanged;

            // CommandsAllowed is passed as a method group, so the controller asks the licence
            // afresh on each call instead of keeping a snapshot.
            Controller = new HmController(new HmSocketNetwork(), Log) { CommandsAllowed = CommandsAllowed };
            // The stored system is loaded before any configuration, so module IPs apply to it.
            Controller.Load(_settings.LoadSystem());
            // The handlers are attached only after Load, so the loaded system is not written
            // straight back or synced into children before Start.
            Controller.SystemChanged += OnSystemChanged;
            Controller.ModuleStateChanged += OnModuleStateChanged;
            Controller.OutputChanged += OnOutputChanged;
            Controller.InputChanged += OnInputChanged;
            Controller.RfLearned += OnRfLearned;
            // Activity codes become status text in whichever language is current when they arrive.
            Controller.Activity += code => StatusText = S.Activity(code);

            LabelProperties.Register((id, p) => AddProperty(this, id, p), () => S);
            foreach (var key in HmZigbee.Keys)
            {
                // The per-iteration copy binds each lambda to its own key.
                var k = key;
                // Ids are built from the key, e.g. a key X gives the property zbNetX and the
                // command rejoinX.
                AddProperty(this, "zbNet" + k, DynamicDefinitions.Text(e => Controller.NetworkText(k, S.IsPortuguese)));
                AddCommand(this, "rejoin" + k, DynamicDefinitions.Command("rejoin" + k, "Rejoin Network " + k, true, () => Rejoin(k)));
            }
        }

        public HmController Controller { get; private set; }
        public IConfigurationController ConfigurationController { get { return this; } }
        internal DriverStore Store { get; private set; }
        internal DriverScheduler Scheduler { get; } = new DriverScheduler();
        public Strings S { get; private set; } = Strings.Portuguese;

        public LicenseClient License { get; private set; }

        /// <summary>Only the licence server's Ok allows commands.</summary>
        public bool CommandsAllowed()
        {
            return License.CommandsAllowed;
        }

        [EntityProperty(Id = "licenseState", Type = DriverEntityValueType.String)]
        public string LicenseState
        {
            // While commands are blocked, the verdict is followed by " - " and the blocked text in
            // the current language.
            get { return License.CommandsAllowed ? License.Verdict.ToString() : License.Verdict + " - " + S.CommandsBlocked; }
        }

        [EntityCommand(Id = "checkLicense", FriendlyName = "Check License")]
        public void CheckLicense()
        {
            License.CheckAsync(System.Threading.CancellationToken.None).Wait();
            // Pushed once the check has finished, even when the verdict did not change, so the
            // same value may be sent twice.
            NotifyLicenseState();
        }

        [EntityProperty(Id = "statusText", Type = DriverEntityValueType.String)]
        public string StatusText
        {
            get { return _statusText; }
            // Set notifies the host only when the value actually changes.
            private set { Set("statusText", value, ref _statusText); }
        }

        [EntityProperty(Id = "modulesSummary", Type = DriverEntityValueType.String)]
        public string ModulesSummary
        {
            get { return _modulesSummary; }
            private set { Set("modulesSummary", value, ref _modulesSummary); }
        }

        [EntityProperty(Id = "discoveryState", Type = DriverEntityValueType.String)]
        public string DiscoveryState
        {
            get { return _discoveryState; }
            private set { Set("discoveryState", value, ref _discoveryState); }
        }

        [EntityCommand(Id = "search", FriendlyName = "Search")]
        [EntityCommandMetadata(Programmable = true)]
        public void Search()
        {
            // A blocked search only sets the status text, and the controller is not called.
            if (!CommandsAllowed())
            {
                StatusText = S.CommandsBlocked;
                return;
            }
            Controller.Search();
        }

        // ---- configuration

        public void ApplyConfiguration(IDictionary<string, DriverEntityValue> values)
        {
            // Entries are applied one by one in the dictionary's order; an unknown key is only
            // logged, so it does not stop the others.
            foreach (var item in values)
            {
                var text = ConfigValues.ReadString(item.Value);
                switch (item.Key)
                {
                    case "language":
                        // The current language is the fallback, so unreadable text keeps it;
                        // choosing the same strings again skips the full refresh.
                        var strings = Strings.For(ConfigParsing.Language(text, S.IsPortuguese ? "Portuguese" : "English"));
                        if (strings == S) break;
                        S = strings;
                        RefreshAll();
                        break;
                    case "moduleIps":
                        Controller.SetManualIps((text ?? string.Empty).Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "acceptNewModules":
                        // As with the ramp below, the current value is the fallback, so an
                        // unparsable setting leaves it unchanged.
                        Controller.AcceptNewModules = ConfigParsing.YesNo(text, Controller.AcceptNewModules);
                        break;
                    case "dimmerRamp":
                        Controller.DimmerRamp = ConfigParsing.Ramp(text, Controller.DimmerRamp);
                        break;
                    default:
                        Log("Configuração desconhecida: " + item.Key);
                        break;
                }
            }
        }

        // ---- start and stop

        public override void Start()
        {
            base.Start();
            // Children are synced before the controller starts, so the stored devices are reported
            // first and the controller's events find their entities.
            SyncChildren(Controller.System);
            License.Start();
            Controller.Start();
            DiscoveryState = DiscoveryText;
            ScheduleDailyCheck();
        }

        public override void Stop()
        {
            // The scheduler goes first so the daily check is cancelled before the controller is
            // disposed; children are stopped from a copy so the lock is not held while they stop.
            Scheduler.Dispose();
            Controller.Dispose();
            List<HmChildEntity> children;
            lock (_childLock) children = _children.Values.ToList();
            foreach (var child in children) child.Stop();
            base.Stop();
        }

        public override void Dispose()
        {
            // Stop leaves the dictionary as it is, so every child is both stopped and then
            // disposed.
            Stop();
            List<HmChildEntity> children;
            lock (_childLock) children = _children.Values.ToList();
            foreach (var child in children) child.Dispose();
        }

        /// <summary>The status of every online module, every day at 6:00 local time.</summary>
        private void ScheduleDailyCheck()
        {
            // Waits until the next 6:00 local time, e.g. at 05:30 it waits 30 minutes, and at
            // exactly 06:00 or at 14:00 it waits until 6:00 the next day. The one-shot timer
            // schedules itself again after each run, so the delay is worked out afresh every day.
            var now = Scheduler.UtcNow.ToLocalTime();
            var next = now.Date.AddHours(6);
            if (next <= now) next = next.AddDays(1);
            Scheduler.Start(DailyCheckTimer, next - now, false, () =>
            {
                Controller.RequestAllStatus();
                ScheduleDailyCheck();
            });
        }

        /// <summary>A new verdict is shown; once it allows commands, the modules are searched for.</summary>
        private void OnVerdictChanged(LicenseVerdict verdict)
        {
            NotifyLicenseState();
            // Started is checked so a verdict that arrives before Start does not search.
            if (verdict == LicenseVerdict.Ok && Started) Controller.Search();
        }

        // ---- Zigbee networks

        private void Rejoin(string key)
        {
            // The return value picks the message: a positive count shows the rejoining text, -1
            // the no-coordinator text, -2 the blocked text, and 0 or any other value the
            // no-members text.
            var count = Controller.RejoinMembers(key);
            if (count > 0) StatusText = S.Rejoining(key, count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            else if (count == -1) StatusText = S.NoCoordinator(key);
            else if (count == -2) StatusText = S.CommandsBlocked;
            else StatusText = S.NoMembers(key);
        }

        // ---- controller events

        /// <summary>
        /// Handlers on different threads can deliver their snapshots out of order, so the system
        /// is read afresh under the children's lock and a late snapshot cannot undo a newer one.
        /// </summary>
        private void OnSystemChanged(HmSystem changed)
        {
            lock (_childLock)
            {
                var system = Controller.System;
                // Saving inside the lock keeps the writes to the store in the same order as the
                // syncs.
                _settings.SaveSystem(system);
                SyncChildren(system);
            }
        }

        private void OnModuleStateChanged(int slot)
        {
            // Module entities refresh their own status, and shades take only the online flag of
            // their module.
            var online = Controller.IsOnline(slot);
            foreach (var child in ChildrenOf(slot))
            {
                if (child is HmModuleEntity module) module.UpdateStatus();
                else child.SetOnline(online);
            }
            // Recounted on every module state change, since the online count in the summary may
            // have moved.
            UpdateSummary(Controller.System);
        }

        private void OnOutputChanged(int slot, int output, int level)
        {
            // Only relay shades react to output levels.
            foreach (var shade in ChildrenOf(slot).OfType<HmRelayShadeEntity>()) shade.ApplyOutput(output, level);
        }

        private void OnInputChanged(int slot, int input, InputType type, int value)
        {
            foreach (var module in ChildrenOf(slot).OfType<HmModuleEntity>()) module.ApplyInput(input, type, value);
        }

        private void OnRfLearned(int slot, int number, RfAction action)
        {
            HmChildEntity shade;
            // A learn for a blind with no entity, or with an entity of another kind, is ignored.
            lock (_childLock) _children.TryGetValue(RfShadeId(slot, number), out shade);
            (shade as HmRfShadeEntity)?.OnLearned(action);
        }

        // ---- child entities

        private static string ModuleId(int slot) { return "module" + slot; }
        private static string RfShadeId(int slot, int number) { return "rfshade" + slot + "-" + number; }
        private static string RelayShadeId(int slot, int pair) { return "relayshade" + slot + "-" + pair; }

        private List<HmChildEntity> ChildrenOf(int slot)
        {
            // Returns a copy so callers update children without holding the lock; a child removed
            // in the meantime may still get that one update.
            lock (_childLock) return _children.Values.Where(c => c.Slot == slot).ToList();
        }

        /// <summary>Creates, updates and removes the child entities so they follow the system.</summary>
        private void SyncChildren(HmSystem system)
        {
            lock (_childLock)
            {
                // Ids seen in this pass; any entry in the dictionary not seen here is removed at
                // the end.
                var wanted = new HashSet<string>();
                foreach (var m in system.Modules)
                {
                    var online = Controller.IsOnline(m.Slot);
                    wanted.Add(ModuleId(m.Slot));
                    // The casts rely on the id prefixes keeping the three kinds apart, so a module
                    // id always holds an HmModuleEntity.
                    if (_children.TryGetValue(ModuleId(m.Slot), out var existing)) ((HmModuleEntity)existing).ApplyModule(m);
                    else Add(new HmModuleEntity(ModuleId(m.Slot), m, this, _resources, _dataDir));
                    Report(_children[ModuleId(m.Slot)], DeviceUxCategory.Other, m);

                    foreach (var b in m.Blinds)
                    {
                        var id = RfShadeId(m.Slot, b.Number);
                        wanted.Add(id);
                        if (_children.TryGetValue(id, out var shade)) ((HmRfShadeEntity)shade).ApplyBlind(m, b);
                        else Add(new HmRfShadeEntity(id, m, b, this, _resources, _dataDir));
                        // Shades take their module's online state on every sync, not only on
                        // module events.
                        _children[id].SetOnline(online);
                        Report(_children[id], DeviceUxCategory.Shade, m);
                    }
                    foreach (var b in m.RelayBlinds)
                    {
                        var id = RelayShadeId(m.Slot, b.Pair);
                        wanted.Add(id);
                        if (_children.TryGetValue(id, out var shade)) ((HmRelayShadeEntity)shade).ApplyBlind(m, b);
                        else Add(new HmRelayShadeEntity(id, m, b, this, _resources, _dataDir));
                        _children[id].SetOnline(online);
                        Report(_children[id], DeviceUxCategory.Shade, m);
                    }
                }
                // The keys are copied so entries can be removed inside the loop; a removed child
                // is unregistered from the host before it is stopped and disposed.
                foreach (var id in _children.Keys.Where(k => !wanted.Contains(k)).ToList())
                {
                    var child = _children[id];
                    _children.Remove(id);
                    RemoveManagedDevice(id);
                    child.Stop();
                    child.Dispose();
                }
            }
            // Runs after the lock is released here; callers that already hold the lock still hold
            // it, which Monitor's re-entrant locking allows.
            UpdateSummary(system);
            foreach (var key in HmZigbee.Keys) NotifyPropertyChanged("zbNet" + key, new DriverEntityValue(Controller.NetworkText(key, S.IsPortuguese)));
        }

        private void Add(HmChildEntity child)
        {
            _children[child.ControllerId] = child;
            // Started only when the platform is already running.
            if (Started) child.Start();
        }

        /// <summary>Reports the device, or its description again, since the label, model or serial may have changed.</summary>
        private void Report(HmChildEntity child, DeviceUxCategory category, HmModule module)
        {
            AddManagedDevice(child.ControllerId, new PlatformManagedDevice(category, child.DeviceLabel, Manufacturer, module.Model, module.Serial), child);
        }

        private void UpdateSummary(HmSystem system)
        {
            // e.g. three modules with two online give S.ModulesSummary(3, 2), and none give
            // S.NoModules.
            ModulesSummary = system.Modules.Count == 0
                ? S.NoModules
                : S.ModulesSummary(system.Modules.Count, system.Modules.Count(m => Controller.IsOnline(m.Slot)));
        }

        /// <summary>A language change: every entity publishes its texts again, and the labels are pushed.</summary>
        private void RefreshAll()
        {
            List<HmChildEntity> children;
            lock (_childLock) children = _children.Values.ToList();
            foreach (var child in children) child.Refresh();
            LabelProperties.NotifyAll(NotifyPropertyChanged, S);
            NotifyLicenseState();
            // The discovery text is pushed only after Start, so a language set in the first
            // configuration does not publish it early.
            if (Started) DiscoveryState = DiscoveryText;
            // The devices are described again, and the summary and network lines are shown, in the new language.
            lock (_childLock) SyncChildren(Controller.System);
        }

        /// <summary>
        /// Any discovery error shows the off text; otherwise the on text.
        /// </summary>
        private string DiscoveryText { get { return string.IsNullOrEmpty(Controller.DiscoveryError) ? S.DiscoveryOn : S.DiscoveryOff; } }

        private void NotifyLicenseState() { NotifyPropertyChanged("licenseState", new DriverEntityValue(LicenseState)); }

        private void Set<T>(string id, T value, ref T field)
        {
            // Equal values are dropped, so repeated events do not notify the host again.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            NotifyPropertyChanged(id, ToValue(value));
        }

        private void Log(string message) { _resources.Log(message); }

        /// <summary>
        /// The prefix sets errors apart from ordinary messages in the same log.
        /// </summary>
        public void LogError(string message) { _resources.Log("ERRO: " + message); }
    }
}

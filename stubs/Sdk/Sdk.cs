// Stand-in for the Crestron Home driver SDK (no registry serves it): the entry point, the
// creation arguments and resources the control system hands a driver, and the controller that
// dispatches the host's calls to the driver's entities, with only the members the driver calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>What the control system tells a driver it creates: where its data goes, who it is, and its log.</summary>
    public sealed class DriverControllerCreationArgs
    {
        public string DataDirectory { get; set; }
        public string Mac { get; set; }
        public string InstanceId { get; set; }
        public string SystemVersion { get; set; }
        public string SystemType { get; set; }
        public string ProjectName { get; set; }
        public Action<string> Log { get; set; }
    }

    /// <summary>The driver's manifest, read from its embedded resource, and the host's log.</summary>
    public sealed class DriverImplementationResources
    {
        private Action<string> _log;

        private DriverImplementationResources() { }

        public JsonElement Manifest { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPoint, string manifestResourceName)
        {
            using (var stream = entryPoint.Assembly.GetManifestResourceStream(manifestResourceName))
            {
                if (stream == null) throw new FileNotFoundException("manifesto não encontrado: " + manifestResourceName);
                return new DriverImplementationResources { Manifest = JsonDocument.Parse(stream).RootElement.Clone(), _log = args.Log };
            }
        }

        public void Log(string message) { _log?.Invoke(message); }
    }

    /// <summary>Takes the configuration items the host applies.</summary>
    public interface IConfigurationController
    {
        void ApplyConfiguration(IDictionary<string, DriverEntityValue> values);
    }

    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedDriverEntity entity, IConfigurationController configuration)
        {
            ControllerId = controllerId;
            Entity = entity;
            Configuration = configuration;
        }

        public string ControllerId { get; private set; }
        public ReflectedDriverEntity Entity { get; private set; }
        public IConfigurationController Configuration { get; private set; }
    }

    public abstract class DriverController : IDisposable
    {
        public abstract void Start();
        public abstract void Stop();
        public abstract void ApplyConfiguration(IDictionary<string, DriverEntityValue> values);
        public abstract void Dispose();
    }

    /// <summary>
    ///  The host's side of a driver: the root entity and every device it manages, by id; reads,
    ///  commands and configuration are dispatched to them, and their changes come back as events.
    /// </summary>
    public sealed class DispatchingDeviceController : DriverController, IDriverEntityListener
    {
        private readonly ConfigurableDriverEntity _root;
        private readonly Dictionary<string, ReflectedDriverEntity> _devices = new Dictionary<string, ReflectedDriverEntity>();
        private readonly Dictionary<string, object> _descriptions = new Dictionary<string, object>();

        public event Action<string, string, DriverEntityValue> PropertyChangedEvent;
        public event Action<string, string, IDictionary<string, DriverEntityValue>> EventRaisedEvent;
        public event Action<string> DefinitionChangedEvent;
        public event Action<string, object> DeviceAdded;
        public event Action<string> DeviceRemoved;

        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args)
        {
            _root = root;
            root.Entity.Listener = this;
            _devices[root.ControllerId] = root.Entity;
        }

        public string RootId { get { return _root.ControllerId; } }

        /// <summary>Every device id with its entity, the root first.</summary>
        public IList<KeyValuePair<string, ReflectedDriverEntity>> Devices
        {
            get { lock (_devices) return _devices.OrderBy(d => d.Key == RootId ? 0 : 1).ThenBy(d => d.Key, StringComparer.Ordinal).ToList(); }
        }

        /// <summary>The description a managed device was reported with (an EntityDataType object); null for the root.</summary>
        public object Description(string id) { lock (_devices) return _descriptions.TryGetValue(id, out var d) ? d : null; }

        public ReflectedDriverEntity Device(string id) { lock (_devices) return _devices.TryGetValue(id, out var e) ? e : null; }

        public DriverEntityValue GetValue(string deviceId, string propertyId)
        {
            var device = Device(deviceId) ?? throw new KeyNotFoundException("dispositivo desconhecido: " + deviceId);
            return device.GetValue(propertyId);
        }

        public DriverEntityCommandResult Execute(string deviceId, string commandId, IDictionary<string, DriverEntityValue> arguments)
        {
            var device = Device(deviceId);
            return device == null ? new DriverEntityCommandResult("dispositivo desconhecido: " + deviceId) : device.Execute(commandId, arguments);
        }

        public override void Start() { _root.Entity.Start(); }
        public override void Stop() { _root.Entity.Stop(); }
        public override void ApplyConfiguration(IDictionary<string, DriverEntityValue> values) { _root.Configuration.ApplyConfiguration(values); }
        public override void Dispose() { _root.Entity.Dispose(); }

        // ---- what the entities say

        void IDriverEntityListener.PropertyChanged(ReflectedDriverEntity entity, string propertyId, DriverEntityValue value)
        {
            PropertyChangedEvent?.Invoke(entity.ControllerId, propertyId, value);
        }

        void IDriverEntityListener.EventRaised(ReflectedDriverEntity entity, string eventId, IDictionary<string, DriverEntityValue> payload)
        {
            EventRaisedEvent?.Invoke(entity.ControllerId, eventId, payload);
        }

        void IDriverEntityListener.DefinitionChanged(ReflectedDriverEntity entity) { DefinitionChangedEvent?.Invoke(entity.ControllerId); }

        void IDriverEntityListener.ManagedDeviceAdded(ReflectedDriverEntity platform, string id, object device, ReflectedDriverEntity entity)
        {
            bool added;
            lock (_devices)
            {
                added = !_devices.ContainsKey(id);
                _devices[id] = entity;
                _descriptions[id] = device;
            }
            entity.Listener = this;
            if (added) DeviceAdded?.Invoke(id, device);
        }

        void IDriverEntityListener.ManagedDeviceRemoved(ReflectedDriverEntity platform, string id)
        {
            ReflectedDriverEntity entity;
            lock (_devices)
            {
                if (!_devices.TryGetValue(id, out entity)) return;
                _devices.Remove(id);
                _descriptions.Remove(id);
            }
            entity.Listener = null;
            DeviceRemoved?.Invoke(id);
        }
    }
}

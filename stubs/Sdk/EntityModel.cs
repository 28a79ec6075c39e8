// Stand-in for the Crestron Home driver SDK (no registry serves it): the attributes, the
// property, command and event instances, and the base entity that reflects the attributes and
// holds what is added at run time, with only the members the driver calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public sealed class EntityDataTypeAttribute : Attribute { public string Id { get; set; } }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public DriverEntityValueType Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute { public bool ExtensionUiProperty { get; set; } }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute { public bool Programmable { get; set; } }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

    public abstract class PropertyInstance
    {
        protected PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
            Definition = definition;
            Metadata = metadata;
        }

        public DriverEntityPropertyDefinition Definition { get; private set; }
        public DriverEntityPropertyMetadata Metadata { get; private set; }

        public abstract DriverEntityValue GetValue(object instance, string propertyId);
    }

    public sealed class DelegatePropertyInstance : PropertyInstance
    {
        private readonly Func<object, string, DriverEntityValue> _getter;

        public DelegatePropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata, Func<object, string, DriverEntityValue> getter)
            : base(definition, metadata)
        {
            _getter = getter;
        }

        public override DriverEntityValue GetValue(object instance, string propertyId) { return _getter(instance, propertyId); }
    }

    public delegate void CommandHandler(string commandId, object instance, IDictionary<string, DriverEntityValue> arguments,
        Func<string, DriverEntityTypeDefinition> typeLookup, Action<DriverEntityCommandResult> callback);

    public abstract class CommandInstance
    {
        protected CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
        }

        public string Id { get; private set; }
        public DriverEntityCommandDefinition Definition { get; private set; }
        public DriverEntityCommandMetadata Metadata { get; private set; }

        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> arguments, Action<DriverEntityCommandResult> callback);
    }

    public sealed class DelegateCommandInstance : CommandInstance
    {
        private readonly CommandHandler _handler;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, CommandHandler handler, string[] parameterOrder)
            : base(id, definition, metadata)
        {
            _handler = handler;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> arguments, Action<DriverEntityCommandResult> callback)
        {
            _handler(Id, instance, arguments, p => Definition.Parameters.TryGetValue(p, out var d) ? d.Type : null, callback);
        }
    }

    /// <summary>A command reflected from an EntityCommand method: the arguments are converted to its parameter types.</summary>
    internal sealed class MethodCommandInstance : CommandInstance
    {
        private readonly MethodInfo _method;

        public MethodCommandInstance(string id, MethodInfo method, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata)
            : base(id, definition, metadata)
        {
            _method = method;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> arguments, Action<DriverEntityCommandResult> callback)
        {
            var values = _method.GetParameters().Select(p =>
            {
                var id = p.GetCustomAttribute<EntityParameterAttribute>()?.Id ?? p.Name;
                if (arguments == null || !arguments.TryGetValue(id, out var value)) throw new ArgumentException("falta o parâmetro " + id);
                return Convert.ChangeType(value.Raw, p.ParameterType, CultureInfo.InvariantCulture);
            }).ToArray();
            try { _method.Invoke(instance, values); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
            callback(new DriverEntityCommandResult());
        }
    }

    public sealed class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
        }

        public string Id { get; private set; }
        public DriverEntityEventDefinition Definition { get; private set; }
        public DriverEntityEventMetadata Metadata { get; private set; }
        internal Action<string, IDictionary<string, DriverEntityValue>> Sink { get; set; }

        /// <summary>Tells the host; an event no entity holds goes nowhere.</summary>
        public void RaiseEvent(IDictionary<string, DriverEntityValue> payload)
        {
            Sink?.Invoke(Id, payload ?? new Dictionary<string, DriverEntityValue>());
        }
    }

    /// <summary>Held while a group of definitions changes; the host reads definitions only outside it.</summary>
    public sealed class DefinitionLock
    {
        private readonly object _gate = new object();

        public IDisposable Enter()
        {
            Monitor.Enter(_gate);
            return new Exit(_gate);
        }

        private sealed class Exit : IDisposable
        {
            private object _gate;
            public Exit(object gate) { _gate = gate; }
            public void Dispose() { var g = Interlocked.Exchange(ref _gate, null); if (g != null) Monitor.Exit(g); }
        }
    }

    /// <summary>
    ///  An entity of the driver: the attributed properties and commands of its class, the ones
    ///  added at run time, its events, and for a platform the devices it manages. Every change is
    ///  pushed to the host's listener.
    /// </summary>
    public abstract class ReflectedDriverEntity : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, (object Instance, PropertyInstance Property)> _properties = new Dictionary<string, (object, PropertyInstance)>();
        private readonly Dictionary<string, (object Instance, CommandInstance Command)> _commands = new Dictionary<string, (object, CommandInstance)>();
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>();

        protected ReflectedDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (a == null) continue;
                var meta = new DriverEntityPropertyMetadata(false, p.GetCustomAttribute<EntityPropertyMetadataAttribute>()?.ExtensionUiProperty ?? false, false);
                var definition = DriverEntityPropertyDefinition.Create(a.Type, DriverEntityValueType.Invalid, null,
                    new DriverEntityLocalizedString(a.FriendlyName ?? a.Id), null, null, null, null, null, null);
                var property = p;
                _properties[a.Id] = (this, new DelegatePropertyInstance(definition, meta, (i, _) => ToValue(property.GetValue(i))));
            }
            foreach (var m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = m.GetCustomAttribute<EntityCommandAttribute>();
                if (a == null) continue;
                var parameters = m.GetParameters().ToDictionary(
                    p => p.GetCustomAttribute<EntityParameterAttribute>()?.Id ?? p.Name,
                    p => new DriverEntityParameterDefinition(new DriverEntityLocalizedString(p.Name), null,
                        new DriverEntityTypeDefinition(p.GetCustomAttribute<EntityParameterAttribute>()?.Type ?? DriverEntityValueType.String, DriverEntityValueType.Invalid)));
                var meta = new DriverEntityCommandMetadata(m.GetCustomAttribute<EntityCommandMetadataAttribute>()?.Programmable ?? false, false);
                _commands[a.Id] = (this, new MethodCommandInstance(a.Id, m, new DriverEntityCommandDefinition(parameters, null, null, new DriverEntityLocalizedString(a.FriendlyName ?? a.Id)), meta));
            }
        }

        public string ControllerId { get; private set; }
        public bool Started { get; private set; }
        public IDriverEntityListener Listener { get; set; }
        protected DefinitionLock DefinitionLock { get; } = new DefinitionLock();

        // ---- what the driver calls

        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            lock (_lock) _properties[id] = (instance, property);
        }

        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            lock (_lock) _commands[id] = (instance, command);
        }

        protected void AddEvent(object instance, string id, ManuallyRaisedEventInstance instanceEvent)
        {
            instanceEvent.Sink = (e, payload) => Listener?.EventRaised(this, e, payload);
            lock (_lock) _events[id] = instanceEvent;
        }

        protected void RemoveEvent(string id)
        {
            lock (_lock)
            {
                if (_events.TryGetValue(id, out var e)) e.Sink = null;
                _events.Remove(id);
            }
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value) { Listener?.PropertyChanged(this, id, value); }

        protected void RaiseDefinitionChangedEvent() { Listener?.DefinitionChanged(this); }

        /// <summary>Reports a device this platform manages, or its new description; device is of an EntityDataType class.</summary>
        protected void AddManagedDevice(string id, object device, ReflectedDriverEntity entity)
        {
            Listener?.ManagedDeviceAdded(this, id, device, entity);
        }

        protected void RemoveManagedDevice(string id)
        {
            Listener?.ManagedDeviceRemoved(this, id);
        }

        public virtual void Start() { Started = true; }
        public virtual void Stop() { Started = false; }
        public virtual void Dispose() { }

        // ---- what the host calls

        public IList<string> PropertyIds { get { lock (_lock) return _properties.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(); } }
        public IList<string> CommandIds { get { lock (_lock) return _commands.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(); } }
        public IList<string> RegisteredEventIds { get { lock (_lock) return _events.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(); } }
        public CommandInstance Command(string id) { lock (_lock) return _commands.TryGetValue(id, out var c) ? c.Command : null; }

        public DriverEntityValue GetValue(string propertyId)
        {
            (object Instance, PropertyInstance Property) p;
            using (DefinitionLock.Enter())
                lock (_lock)
                    if (!_properties.TryGetValue(propertyId, out p)) throw new KeyNotFoundException("propriedade desconhecida: " + propertyId);
            return p.Property.GetValue(p.Instance, propertyId);
        }

        public DriverEntityCommandResult Execute(string commandId, IDictionary<string, DriverEntityValue> arguments)
        {
            (object Instance, CommandInstance Command) c;
            lock (_lock)
                if (!_commands.TryGetValue(commandId, out c)) return new DriverEntityCommandResult("comando desconhecido: " + commandId);
            DriverEntityCommandResult result = null;
            try { c.Command.Execute(c.Instance, arguments, r => result = r); }
            catch (Exception ex) { return new DriverEntityCommandResult(ex.Message); }
            return result ?? new DriverEntityCommandResult();
        }

        /// <summary>A value as the host sees it: text, flag, number or data-type object.</summary>
        public static DriverEntityValue ToValue(object value)
        {
            if (value == null) return new DriverEntityValue(string.Empty);
            if (value is DriverEntityValue v) return v;
            if (value is string s) return new DriverEntityValue(s);
            if (value is bool b) return new DriverEntityValue(b);
            if (value is Enum) return new DriverEntityValue(value.ToString());
            if (value is IConvertible && !(value is char)) return new DriverEntityValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            return new DriverEntityValue(value);
        }

        /// <summary>The EntityProperty members of an EntityDataType object, by name.</summary>
        public static IDictionary<string, object> DescribeDataType(object value)
        {
            return value.GetType().GetProperties()
                .Where(p => p.GetCustomAttribute<EntityPropertyAttribute>() != null)
                .ToDictionary(p => p.GetCustomAttribute<EntityPropertyAttribute>().Id ?? p.Name, p => p.GetValue(value));
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    using Crestron.DeviceDrivers.SDK.EntityModel;

    /// <summary>What the host hears from an entity.</summary>
    public interface IDriverEntityListener
    {
        void PropertyChanged(ReflectedDriverEntity entity, string propertyId, DriverEntityValue value);
        void EventRaised(ReflectedDriverEntity entity, string eventId, IDictionary<string, DriverEntityValue> payload);
        void DefinitionChanged(ReflectedDriverEntity entity);
        void ManagedDeviceAdded(ReflectedDriverEntity platform, string id, object device, ReflectedDriverEntity entity);
        void ManagedDeviceRemoved(ReflectedDriverEntity platform, string id);
    }
}

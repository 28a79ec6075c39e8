using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// One device the platform manages for a module slot: its label, tile status and online
    /// state, and the plumbing its subclasses use to publish properties.
    /// </summary>
    internal abstract class HmChildEntity : ReflectedDriverEntity
    {
        private string _deviceLabel = string.Empty;
        private string _tileStatus = string.Empty;
        private bool _online;

        protected HmChildEntity(string controllerId, int slot, string uiFolder, HmPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId)
        {
            Slot = slot;
            UiFolder = uiFolder;
            Platform = platform;
            Resources = resources;
            DataDir = dataDir;
        }

        public int Slot { get; private set; }
        /// <summary>Folder of the entity's pages in the driver's user interface.</summary>
        public string UiFolder { get; private set; }
        public HmPlatformDriver Platform { get; private set; }
        public DriverImplementationResources Resources { get; private set; }
        public string DataDir { get; private set; }

        protected HmController Controller { get { return Platform.Controller; } }

        /// <summary>Strings of the language chosen in the configuration.</summary>
        public Strings S { get { return Platform.S; } }

        [EntityProperty(Id = "deviceLabel", Type = DriverEntityValueType.String)]
        public string DeviceLabel
        {
            get { return _deviceLabel; }
            protected set { Set("deviceLabel", value, ref _deviceLabel); }
        }

        [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.String)]
        public string TileStatus
        {
            get { return _tileStatus; }
            protected set { Set("tileStatus", value, ref _tileStatus); }
        }

        /// <summary>An entity that is always online stays usable while its module is offline.</summary>
        [EntityProperty(Id = "online", Type = DriverEntityValueType.Boolean)]
        public bool Online { get { return AlwaysOnline || _online; } }

        protected virtual bool AlwaysOnline { get { return false; } }

        public void SetOnline(bool online)
        {
            if (_online == online) return;
            _online = online;
            Notify("online", Online);
        }

        /// <summary>True while the licence does not allow commands; the entity then shows the blocked text.</summary>
        protected bool Blocked()
        {
            if (Platform.CommandsAllowed()) return false;
            ShowBlocked();
            return true;
        }

        protected virtual void ShowBlocked() { }

        protected void Set<T>(string id, T value, ref T field)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            Notify(id, value);
        }

        protected void Notify(string id, object value)
        {
            NotifyPropertyChanged(id, ToValue(value));
        }

        /// <summary>Publishes every value again, in the language chosen now.</summary>
        public virtual void Refresh()
        {
            Notify("deviceLabel", _deviceLabel);
            Notify("tileStatus", _tileStatus);
            Notify("online", Online);
        }
    }
}

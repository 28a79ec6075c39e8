/*
 * Entity data type registered as "platform:ManagedDevice". It describes a device by UX category,
 * name, manufacturer, model and serial number. The constructor is the only place in this class
 * that sets the five values, so an instance keeps them once built.
 */
using EvvoNia.HomeManager.Core;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace EvvoNia.HomeManager.CrestronDriver
{
    [EntityDataType(Id = "platform:ManagedDevice")]
    public sealed class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory uxCategory, string name, string manufacturer, string model, string serialNumber)
        {
            UxCategory = uxCategory;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }


        [EntityProperty]
        public DeviceUxCategory UxCategory { get; private set; }

        [EntityProperty]
        public string Name { get; private set; }

        [EntityProperty]
        public string Manufacturer { get; private set; }

        [EntityProperty]
        public string Model { get; private set; }

        [EntityProperty]
        public string SerialNumber { get; private set; }
    }
}

/*
 * Driver host entry point. It loads the driver's resources using the manifest resource name with
 * this type, creates an HmPlatformDriver, and wraps it in a ConfigurableDriverEntity inside a
 * DispatchingDeviceController.
 */
using EvvoNia.HomeManager.Core;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace EvvoNia.HomeManager.CrestronDriver
{
    public sealed class HomeManagerEntryPoint : DriverAssemblyEntryPoint
    {
        internal const string ManifestResourceName = "EvvoNia.HomeManager.CrestronDriver.CymeTor.json";

        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(HomeManagerEntryPoint), ManifestResourceName);
            var driver = new HmPlatformDriver(args, resources);
            // The entity reads the driver's ControllerId and ConfigurationController right away,
            // so both must be set when the driver constructor returns.
            return new DispatchingDeviceController(new ConfigurableDriverEntity(driver.ControllerId, driver, driver.ConfigurationController), args);
        }
    }
}

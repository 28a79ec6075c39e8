/*
 * Builds the driver through HomeManagerEntryPoint as the control system would, on a fresh
 * temporary data folder, with its bind, broadcast and licence addresses pointed at loopback and a
 * local TestLicenseServer. Create shortens the controller's delays and records every property
 * change and event the host raises, while Value, Run and Configure go through the host like the
 * control system. StartWithModule waits until a simulated module is online, and calling Create
 * again on the same folder models a restart. Dispose stops host, modules and server before
 * deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.HomeManager.CrestronDriver;
using EvvoNia.HomeManager.Host;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>The driver as the control system loads it, with simulated modules on loopback addresses.</summary>
    internal sealed class DriverHarness : IDisposable
    {
        /// <summary>
        /// Given to both the driver and the simulated modules, so discovery stays on loopback.
        /// </summary>
        public const string Broadcast = "127.0.0.254";
        public readonly SimulatedModules Modules;
        /// <summary>
        /// A unique folder per harness keeps stored configuration from leaking between tests.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "hm-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Written under lock by the host handlers set in Create; readers must lock them too.
        /// </summary>
        public readonly List<string> Changes = new List<string>();
        public readonly List<string> Events = new List<string>();
        public DispatchingDeviceController Host;
        public HmPlatformDriver Platform;
        public readonly TestLicenseServer Server;

        /// <summary>The driver checks its licence against the test's own server, answering as told.</summary>
        public DriverHarness(string licence = "ok")
        {
            // Set before Create runs, so the driver it builds sees these addresses.
            Environment.SetEnvironmentVariable("HM_BIND_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("HM_BROADCAST_ADDRESS", Broadcast);
            Server = new TestLicenseServer(licence);
            Environment.SetEnvironmentVariable("HM_LICENSE_URL", Server.Url);
            Modules = new SimulatedModules(Broadcast);
            Create();
        }

        /// <summary>A new driver on the same data folder, as after a restart.</summary>
        public void Create()
        {
            var args = new DriverControllerCreationArgs { DataDirectory = Dir, InstanceId = "test", Mac = "00:11:22:33:44:55", SystemVersion = "1.0", SystemType = "test", ProjectName = "teste" };
            Host = (DispatchingDeviceController)new HomeManagerEntryPoint().CreateDriverControllerInstance(args);
            Platform = (HmPlatformDriver)Host.Device(HmPlatformDriver.PlatformId);
            var c = Platform.Controller;
            // Short delays keep tests fast, and a 100 ms RetryMin lets retries happen within a
            // test's wait.
            c.OnlineDelay = TimeSpan.FromMilliseconds(30);
            c.CommandDelay = TimeSpan.Zero;
            c.OneShotSendDelay = TimeSpan.Zero;
            c.OneShotCloseDelay = TimeSpan.FromMilliseconds(50);
            c.RetryMin = TimeSpan.FromMilliseconds(100);
            Host.PropertyChangedEvent += (d, p, v) => { lock (Changes) Changes.Add(d + "." + p + "=" + v); };
            Host.EventRaisedEvent += (d, e, _) => { lock (Events) Events.Add(d + "." + e); };
        }

        /// <summary>
        /// A null value from the host throws here.
        /// </summary>
        public string Value(string device, string property) { return Host.GetValue(device, property).ToString(); }

        public void Run(string device, string command, object value = null)
        {
            var args = new Dictionary<string, DriverEntityValue>();
            // Strings and booleans pass as they are; any other value, an int included, is sent as
            // a double.
            if (value is string s) args["value"] = new DriverEntityValue(s);
            else if (value is bool b) args["value"] = new DriverEntityValue(b);
            else if (value != null) args["value"] = new DriverEntityValue(Convert.ToDouble(value));
            var result = Host.Execute(device, command, args);
            // A failed command throws with the host's error text, so the test fails at the call.
            if (!result.Success) throw new InvalidOperationException(result.Error);
        }

        public void Configure(string key, string value)
        {
            Host.ApplyConfiguration(new Dictionary<string, DriverEntityValue> { { key, new DriverEntityValue(value) } });
        }

        public string[] DeviceIds { get { return Host.Devices.Select(d => d.Key).ToArray(); } }

        /// <summary>Starts the driver and one simulated module, and waits until its entity shows it online and configured.</summary>
        public SimulatedModule StartWithModule(string model = "HM-8R", string ip = "127.0.0.2", string id = "AABBCC112233")
        {
            // Starts the host only once, so tests that already started it can still call this.
            if (!Platform.Started) Host.Start();
            FakeNetwork.Wait(() => Platform.License.CommandsAllowed);
            var m = Modules.Start(ip, model, id);
            // Ready means the module entity exists and the module is online with its IO
            // configured, or, for an RF model, online without IO configuration.
            FakeNetwork.Wait(() => Host.Device("module1") != null && Platform.Controller.IsOnline(1)
                && (Platform.Controller.Module(1).IoConfigured || Platform.Controller.Module(1).Info.IsRf), 8000);
            return m;
        }

        public void Dispose()
        {
            Host.Dispose();
            Modules.Dispose();
            Server.Dispose();
            // A folder still in use is left behind rather than failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}

/*
 * Declares the device category enum for the Crestron driver SDK entity model. Each of its 58
 * members carries an explicit value, from Other at 0 up to WirelessAccessPoint at 57 with no gaps.
 * Stored or exchanged numbers therefore stay fixed when members are reordered.
 */
using System.Net.Http;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

using EvvoNia.HomeManager.Core;
using EvvoNia.Crestron.Licensing;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// The attribute exposes the enum to the SDK under the id "crestron:DeviceUxCategory". Because
    /// Other is 0, an unset category reads as Other.
    /// </summary>
    [EntityDataType(Id = "crestron:DeviceUxCategory")]
    public enum DeviceUxCategory
    {
        Other = 0, Amplifier = 1, Appliance = 2, Area = 3, AudioMixer = 4, AudioProcessor = 5,
        AvReceiver = 6, AvSwitcher = 7, AudioSwitcher = 8, BlurayPlayer = 9, CableBox = 10, Camera = 11,
        Display = 12, Fan = 13, Fireplace = 14, GameConsole = 15, GarageDoor = 16, Group = 17,
        Hvac = 18, Intercom = 19, IrrigationSystem = 20, Light = 21, Lock = 22, NetworkRouter = 23,
        NetworkSwitch = 24, Outlet = 25, Platform = 26, Pool = 27, PoolController = 28, PowerController = 29,
        Printer = 30, Projector = 31, ProjectorLift = 32, ProjectorScreen = 33, Room = 34, Scene = 35,
        SecuritySystem = 36, Sensor = 37, Shade = 38, SignagePlayer = 39, Spa = 40, Streamer = 41,
        Switch = 42, Thermostat = 43, Tuner = 44, Tv = 45, Ventilation = 46, VideoPlayer = 47,
        VideoProcessor = 48, VideoWallProcessor = 49, VideoWallScreen = 50, VirtualDevice = 51,
        VoiceAssistant = 52, VolumeControl = 53, Weather = 54, Whiteboard = 55, Window = 56,
        WirelessAccessPoint = 57
    }
}

/*
 * Reads a configuration value whose stored type is not known in advance. It tries typed GetValue
 * calls in turn, treats any exception as "not this type" and moves on. It ends at null or the
 * caller's fallback.
 */
using EvvoNia.HomeManager.Core;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Globalization;

namespace EvvoNia.HomeManager.CrestronDriver
{
    internal static class ConfigValues
    {
        public static string ReadString(DriverEntityValue value)
        {
            try { return value.GetValue<string>(); } catch { }
            // Numbers are formatted with the invariant culture, so 1.5 gives "1.5" whatever the
            // system locale.
            try { return Convert.ToString(value.GetValue<double>(), CultureInfo.InvariantCulture); } catch { }
            return null;
        }


        public static int ReadInt(DriverEntityValue value, int fallback)
        {
            try { return (int)value.GetValue<long>(); } catch { }
            // Math.Round defaults to banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
            try { return (int)Math.Round(value.GetValue<double>()); } catch { }
            // A string is parsed only as a last resort. Unparsable text and a failing read both
            // give the fallback.
            try { return int.TryParse(value.GetValue<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : fallback; } catch { return fallback; }
        }
    }
}

/*
 * Turns free-text configuration values into a language name, a yes/no flag or a ramp rate. Each
 * parser treats null as empty, trims the text and returns the caller's fallback when nothing
 * matches. Ramp tries three things in order: the enum member names, then English aliases, then a
 * whole number of milliseconds passed to HmProtocol.RateFromMilliseconds.
 */
using EvvoNia.HomeManager.Core;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Globalization;
using System.Linq;

namespace EvvoNia.HomeManager.CrestronDriver
{
    internal static class ConfigParsing
    {
        public static string Language(string text, string fallback)
        {
            var normalized = (text ?? string.Empty).Trim().ToLowerInvariant();
            // Matching is by prefix, so "en-US", "english" and "inglês" all give "English".
            if (normalized.StartsWith("en", StringComparison.Ordinal) || normalized.StartsWith("ing", StringComparison.Ordinal)) return "English";
            if (normalized.StartsWith("pt", StringComparison.Ordinal) || normalized.StartsWith("port", StringComparison.Ordinal)) return "Portuguese";
            return fallback;
        }


        public static bool YesNo(string text, bool fallback)
        {
            var normalized = (text ?? string.Empty).Trim().ToLowerInvariant();
            // The "s" prefix also accepts Portuguese "sim", so "sim" and "yes" both read as true.
            // This test runs before the "n" branch.
            if (normalized.StartsWith("y", StringComparison.Ordinal) || normalized.StartsWith("s", StringComparison.Ordinal) || normalized == "true" || normalized == "1" || normalized == "on") return true;
            if (normalized.StartsWith("n", StringComparison.Ordinal) || normalized == "false" || normalized == "0" || normalized == "off") return false;
            return fallback;
        }


        public static RampRate Ramp(string text, RampRate fallback)
        {
            var value = (text ?? string.Empty).Trim();
            if (value.Length == 0) return fallback;
            // FormD splits accented letters into a base letter and a mark, and the filter keeps
            // only ASCII letters and digits. So "Muito Rápido" becomes "muitorapido".
            var normalized = new string(value.Normalize(System.Text.NormalizationForm.FormD).Where(c => char.IsLetterOrDigit(c) && c < 128).ToArray()).ToLowerInvariant();
            foreach (RampRate rate in Enum.GetValues(typeof(RampRate)))
            {
                // Enum names are compared in lowercase, so "muitorapido" matches
                // RampRate.MuitoRapido here.
                if (rate.ToString().ToLowerInvariant() == normalized) return rate;
            }
            switch (normalized)
            {
                case "instant":
                case "instantaneous": return RampRate.Instantaneo;
                case "veryfast": return RampRate.MuitoRapido;
                case "fast": return RampRate.Rapido;
                case "medium": return RampRate.Medio;
                case "slow": return RampRate.Lento;
                case "veryslow": return RampRate.MuitoLento;
            }
            // Milliseconds are read from the text as given, so "-200" stays negative and a decimal
            // such as "1.5" keeps the fallback.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds) ? HmProtocol.RateFromMilliseconds(milliseconds) : fallback;
        }
    }
}

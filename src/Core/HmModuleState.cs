/*
 * Keeps the last status one module reported: firmware, online, memory and fuse flags, an analog
 * code and value, and one level per output. It also turns the analog reading into a Portuguese or
 * English label.
 */
using System;
using System.Globalization;

namespace EvvoNia.HomeManager.Core
{
    /// <summary>
    ///  Last state reported by one HM module.
    /// </summary>
    public sealed class HmModuleState
    {
        public HmModuleState(int outputs)
        {
            Levels = new int[outputs];
        }

        public string Firmware { get; set; } = string.Empty;
        public bool Online { get; set; }
        public bool MemoryOk { get; set; } = true;
        public bool? Fuse1Ok { get; set; }
        public bool? Fuse2Ok { get; set; }
        public char AnalogCode { get; set; } = 'X';
        public int? AnalogValue { get; set; }
        public int[] Levels { get; private set; }

        public void Resize(int outputs)
        {
            if (Levels.Length != outputs)
            {
                var levels = new int[outputs];
                // Only the overlapping prefix is copied, so existing levels survive a resize.
                // Growing from 4 to 6 keeps levels 0-3 and zero-fills 4-5, and shrinking to 2
                // keeps only 0-1.
                Array.Copy(Levels, levels, Math.Min(outputs, Levels.Length));
                Levels = levels;
            }
        }

        /// <summary>Label for the analog input, or empty when the module reported none.</summary>
        public string AnalogText(bool pt, int offset)
        {
            if (!AnalogValue.HasValue) return string.Empty;
            switch (AnalogCode)
            {
                case 'L': return (pt ? "Luminosidade: " : "Light level: ") + AnalogValue.Value.ToString(CultureInfo.InvariantCulture) + "%";
                // The offset is added only for the temperature codes. A reported 21 with offset -2
                // reads "19 °C", while a light level is shown unchanged.
                case 'T': case 'N': return (pt ? "Temperatura: " : "Temperature: ") + (AnalogValue.Value + offset).ToString(CultureInfo.InvariantCulture) + " °C";
                default: return string.Empty;
            }
        }
    }
}

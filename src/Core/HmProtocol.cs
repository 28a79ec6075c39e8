using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EvvoNia.HomeManager.Core
{
    // ============================================================
    //  Module protocol
    // ============================================================
    /// <summary>
    ///  The modules speak plain ASCII text.
    ///  <para>To a module: TCP 29090, one command a line, "#" + command + CR LF, arguments after
    ///  commas: STT, VER, PCT?,o, CFGIN,types (one digit an input), CFGAN,type, CFGOUT,o,state,
    ///  MEM,index,block, OUT,o,level[,ramp], TGL,o, STOP,o, PULSE,o,ms, BLIND,open,close,O|C|S,
    ///  RF,code, learnrf, ZBCREATE,netId, ZBJOIN,netId, ZBRESET.</para>
    ///  <para>From a module: lines ending in CR or LF, "ID:data": VER:model,firmware;
    ///  STT:analog code and value,fuse 1,fuse 2,memory (for example T21,1,1,1; X for no reading;
    ///  1 good, 0 bad, - unknown); PCT:o,level; BTN:input,0 click|1 hold; BTS:one 0|1 an input;
    ///  RFL:code (a learned RF code); ACK; ERR:text; ZB and YL (Zigbee notices).</para>
    ///  <para>Discovery: UDP 39090, one datagram without framing: REQCON asks every module to
    ///  announce itself; REBOOT,id restarts one; a module answers
    ///  CON:model,id,Zigbee number (000000 for none),one Y|N an output.</para>
    /// </summary>
    public static class HmProtocol
    {
        public const int MemoryBlocks = 8;

        // ---- commands

        public static string Status() { return "STT"; }
        public static string Version() { return "VER"; }
        public static string OutputQuery(int output) { return "PCT?," + N(output); }

        public static string InputsConfig(IEnumerable<InputType> inputs)
        {
            return "CFGIN," + string.Concat(inputs.Select(i => N((int)i)));
        }

        public static string AnalogConfig(AnalogType type) { return "CFGAN," + N((int)type); }
        public static string OutputInit(int output, OutputInitState state) { return "CFGOUT," + N(output) + "," + N((int)state); }

        /// <summary>Memory blocks where input n toggles output n, for the first n inputs.</summary>
        public static List<string> DefaultIoMemory(int n)
        {
            return Enumerable.Range(1, n).Select(i => i.ToString("D2", CultureInfo.InvariantCulture) + "T" + i.ToString("D2", CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>Every block empty: no input acts on an output while offline.</summary>
        public static List<string> EmptyMemory() { return Enumerable.Repeat(string.Empty, MemoryBlocks).ToList(); }

        public static string SaveToModule(int index, string block) { return "MEM," + N(index) + "," + block; }
        public static string RequestConnection() { return "REQCON"; }
        public static string Reboot(string id) { return "REBOOT," + id; }
        public static string CreateZigbee(string netId) { return "ZBCREATE," + netId; }
        public static string JoinZigbee(string netId) { return "ZBJOIN," + netId; }
        public static string ResetZigbee() { return "ZBRESET"; }

        /// <summary>A relay output is on at any level above 0; only a dimmer takes the level and the ramp.</summary>
        public static string OutputLevel(HmModelInfo info, int output, int level, RampRate ramp)
        {
            level = Math.Max(0, Math.Min(100, level));
            if (!info.Dimmable) return "OUT," + N(output) + "," + (level > 0 ? "100" : "0");
            return "OUT," + N(output) + "," + N(level) + "," + N((int)ramp);
        }

        public static string OutputOn(HmModelInfo info, int output) { return OutputLevel(info, output, 100, RampRate.Instantaneo); }
        public static string OutputOff(HmModelInfo info, int output) { return OutputLevel(info, output, 0, RampRate.Instantaneo); }
        public static string OutputToggle(HmModelInfo info, int output) { return "TGL," + N(output); }
        public static string OutputStopRamp(int output) { return "STOP," + N(output); }
        public static string OutputPulse(HmModelInfo info, int output, int milliseconds) { return "PULSE," + N(output) + "," + N(Math.Max(0, milliseconds)); }

        /// <summary>Open turns the close relay off and the open relay on, close the reverse, stop both off.</summary>
        public static string BlindPair(int openOutput, int closeOutput, RfAction action)
        {
            return "BLIND," + N(openOutput) + "," + N(closeOutput) + "," + (action == RfAction.Open ? "O" : action == RfAction.Close ? "C" : "S");
        }

        /// <summary>Ramp from 0 to 100%: up to 0 ms instant, 250 very fast, 500 fast, 1000 medium, 2000 slow, above that very slow.</summary>
        public static RampRate RateFromMilliseconds(int milliseconds)
        {
            if (milliseconds <= 0) return RampRate.Instantaneo;
            if (milliseconds <= 250) return RampRate.MuitoRapido;
            if (milliseconds <= 500) return RampRate.Rapido;
            if (milliseconds <= 1000) return RampRate.Medio;
            if (milliseconds <= 2000) return RampRate.Lento;
            return RampRate.MuitoLento;
        }

        // ---- parsing

        public static HmAnnouncement ParseCon(string text)
        {
            var msg = Parse(text);
            if (msg == null || msg.Id != "CON") return null;
            var p = msg.Data.Split(',');
            if (p.Length < 3 || p[0].Length == 0 || p[1].Length == 0) return null;
            var id = p[1].Trim();
            return new HmAnnouncement
            {
                Model = p[0].Trim(),
                ModuleId = id,
                Network = p[2].Trim().ToUpperInvariant(),
                Outputs = p.Length > 3 ? p[3].Trim() : string.Empty,
                Last6 = id.Length > 6 ? id.Substring(id.Length - 6) : id,
            };
        }

        /// <summary>"ID:data" or a bare "ID"; null for a line without a letter id.</summary>
        public static HmMessage Parse(string line)
        {
            var text = (line ?? string.Empty).Trim();
            var colon = text.IndexOf(':');
            var id = colon >= 0 ? text.Substring(0, colon) : text;
            if (id.Length == 0 || !id.All(char.IsLetter)) return null;
            return new HmMessage
            {
                Id = id.ToUpperInvariant(),
                Data = colon >= 0 ? text.Substring(colon + 1) : string.Empty,
                IsError = id.Equals("ERR", StringComparison.OrdinalIgnoreCase),
            };
        }

        public static HmStatus ParseStatus(string data)
        {
            var p = (data ?? string.Empty).Split(',');
            var status = new HmStatus { AnalogCode = 'X', MemoryOk = true };
            var analog = p[0].Trim();
            int value;
            if (analog.Length > 1 && int.TryParse(analog.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                status.AnalogCode = char.ToUpperInvariant(analog[0]);
                status.AnalogValue = value;
            }
            status.Fuse1Ok = Flag(p, 1);
            status.Fuse2Ok = Flag(p, 2);
            status.MemoryOk = Flag(p, 3) ?? true;
            return status;
        }

        public static bool TryParseLevel(string data, out int output, out int level)
        {
            return TryPair(data, out output, out level);
        }

        public static bool TryParseInput(string data, out int input, out int state)
        {
            return TryPair(data, out input, out state);
        }

        public static bool TryParseVersion(string data, out string model, out string firmware)
        {
            var p = (data ?? string.Empty).Split(',');
            model = p[0].Trim();
            firmware = p.Length > 1 ? p[1].Trim() : string.Empty;
            return model.Length > 0;
        }

        // ---- framing and text

        public static string Frame(string command) { return "#" + command + "\r\n"; }
        public static byte[] ToBytes(string text) { return Encoding.ASCII.GetBytes(text); }
        public static string FromBytes(byte[] buffer, int offset, int count) { return Encoding.ASCII.GetString(buffer, offset, count); }

        /// <summary>Control characters shown as \r, \n or \xNN, for the log.</summary>
        public static string Printable(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in text ?? string.Empty)
            {
                if (c == '\r') sb.Append("\\r");
                else if (c == '\n') sb.Append("\\n");
                else if (c < ' ' || c > '~') sb.Append("\\x").Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string N(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        private static bool? Flag(string[] parts, int index)
        {
            if (index >= parts.Length) return null;
            var t = parts[index].Trim();
            return t == "1" ? true : t == "0" ? (bool?)false : null;
        }

        private static bool TryPair(string data, out int first, out int second)
        {
            first = second = 0;
            var p = (data ?? string.Empty).Split(',');
            return p.Length == 2
                && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out first)
                && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out second);
        }
    }

    public sealed class HmMessage
    {
        public string Id { get; set; }
        public string Data { get; set; }
        public bool IsError { get; set; }
    }

    /// <summary>A module's CON: its model, Id, the Zigbee number it has and its output states.</summary>
    public sealed class HmAnnouncement
    {
        public string Model { get; set; }
        public string ModuleId { get; set; }
        public string Network { get; set; }
        public string Outputs { get; set; }
        public string Last6 { get; set; }
    }

    public sealed class HmStatus
    {
        public char AnalogCode { get; set; }
        public int AnalogValue { get; set; }
        public bool? Fuse1Ok { get; set; }
        public bool? Fuse2Ok { get; set; }
        public bool MemoryOk { get; set; }
    }

    // ============================================================
    //  Module catalog
    // ============================================================
    public sealed class HmModelInfo
    {
        private static readonly HmModelInfo[] Models =
        {
            new HmModelInfo { Name = "HM-8R", Inputs = 8, Outputs = 8 },
            new HmModelInfo { Name = "HM-4D", Inputs = 4, Outputs = 4, Dimmable = true },
            new HmModelInfo { Name = "HM-RF", IsRf = true },
        };

        public string Name { get; private set; }
        public int Inputs { get; private set; }
        public int Outputs { get; private set; }
        public bool IsRf { get; private set; }
        public bool Dimmable { get; private set; }
        public string StatusCommand { get { return HmProtocol.Status(); } }

        /// <summary>The model with this name, ignoring case; null for an unknown model.</summary>
        public static HmModelInfo Find(string model)
        {
            return Models.FirstOrDefault(m => string.Equals(m.Name, (model ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}

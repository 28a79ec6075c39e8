// Stand-in for the Home Manager IP modules (a device that cannot be had here): simulated modules,
// each on its own loopback address, speaking the module side of HmProtocol over UDP 39090 and
// TCP 29090 with real state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.Host
{
    /// <summary>
    ///  The network the modules sit on: it listens where HM_BROADCAST_ADDRESS points and hands
    ///  every datagram to every powered module, as a real broadcast would.
    /// </summary>
    public sealed class SimulatedModules : IDisposable
    {
        public const int UdpPort = 39090;
        public const int TcpPort = 29090;

        private readonly List<SimulatedModule> _modules = new List<SimulatedModule>();
        private readonly UdpClient _broadcast;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>Every command a module receives, and every line it sends.</summary>
        public event Action<string> Log;

        /// <summary>Where the modules announce themselves: the sender of the last datagram, else HM_BIND_ADDRESS.</summary>
        internal IPEndPoint Driver { get; private set; }

        /// <summary>After Dispose no module powers on again, not even one whose restart was pending.</summary>
        internal bool Closed { get { return _cts.IsCancellationRequested; } }

        public SimulatedModules(string broadcastAddress)
        {
            var bind = Environment.GetEnvironmentVariable("HM_BIND_ADDRESS");
            Driver = new IPEndPoint(IPAddress.Parse(string.IsNullOrEmpty(bind) ? "127.0.0.1" : bind), UdpPort);
            _broadcast = new UdpClient(new IPEndPoint(IPAddress.Parse(broadcastAddress), UdpPort));
            _ = ListenAsync();
        }

        public SimulatedModule this[string ip] { get { lock (_modules) return _modules.FirstOrDefault(m => m.Ip == ip); } }

        public SimulatedModule Start(string ip, string model, string id)
        {
            var info = HmModelInfo.Find(model);
            if (info == null) throw new ArgumentException("modelo desconhecido: " + model);
            var module = new SimulatedModule(this, ip, info, id);
            lock (_modules) _modules.Add(module);
            module.PowerOn();
            return module;
        }

        internal void Write(string line) { Log?.Invoke(line); }

        private async Task ListenAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await _broadcast.ReceiveAsync(_cts.Token); }
                catch (Exception) when (!_cts.IsCancellationRequested) { continue; }
                catch (Exception) { return; }
                Driver = r.RemoteEndPoint;
                var text = Encoding.ASCII.GetString(r.Buffer).Trim();
                SimulatedModule[] modules;
                lock (_modules) modules = _modules.ToArray();
                foreach (var m in modules) m.OnDatagram(text);
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _broadcast.Dispose();
            lock (_modules) foreach (var m in _modules) m.PowerOff();
        }
    }

    /// <summary>One module: its outputs, inputs, analog input, memory, Zigbee number and RF codes.</summary>
    public sealed class SimulatedModule
    {
        private readonly SimulatedModules _network;
        private readonly object _lock = new object();
        private readonly List<StreamWriter> _links = new List<StreamWriter>();
        private TcpListener _listener;
        private UdpClient _udp;
        private bool _learning;

        public SimulatedModule(SimulatedModules network, string ip, HmModelInfo info, string id)
        {
            _network = network;
            Ip = ip;
            Info = info;
            Id = id;
            Levels = new int[info.Outputs];
            OutputInit = new int[info.Outputs];
            InputTypes = new int[info.Inputs];
            InputStates = new int[info.Inputs];
            Memory = new string[HmProtocol.MemoryBlocks];
        }

        public string Ip { get; private set; }
        public HmModelInfo Info { get; private set; }
        public string Id { get; private set; }
        public string Firmware { get; set; } = "1.0";
        public string Zigbee { get; private set; } = "000000";
        public bool Powered { get; private set; }
        public int[] Levels { get; private set; }
        public int[] OutputInit { get; private set; }
        public int[] InputTypes { get; private set; }
        public int[] InputStates { get; private set; }
        public int AnalogType { get; private set; }
        /// <summary>Temperature in °C or light level in %, as the analog input reads it.</summary>
        public int Reading { get; set; } = 21;
        public bool Fuse1Ok { get; set; } = true;
        public bool Fuse2Ok { get; set; } = true;
        public string[] Memory { get; private set; }
        public List<string> RfSent { get; } = new List<string>();

        // ---- power

        public void PowerOn()
        {
            lock (_lock)
            {
                if (Powered || _network.Closed) return;
                Powered = true;
                for (int o = 0; o < Levels.Length; o++)
                    if (OutputInit[o] != (int)OutputInitState.UltimoEstado) Levels[o] = OutputInit[o] == (int)OutputInitState.Ligado ? 100 : 0;
                _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Ip), 0));
                _listener = new TcpListener(IPAddress.Parse(Ip), SimulatedModules.TcpPort);
                _listener.Start();
                _ = AcceptAsync(_listener);
            }
            _network.Write(Ip + ": ligado");
            Announce();
        }

        public void PowerOff()
        {
            StreamWriter[] links;
            lock (_lock)
            {
                if (!Powered) return;
                Powered = false;
                _listener.Stop();
                _udp.Dispose();
                links = _links.ToArray();
                _links.Clear();
            }
            foreach (var l in links) try { l.BaseStream.Dispose(); } catch (IOException) { }
            _network.Write(Ip + ": desligado");
        }

        public void Restart()
        {
            PowerOff();
            PowerOn();
        }

        // ---- what a person does at the module

        /// <summary>A push-button press: a click, or a hold.</summary>
        public void Press(int input, bool hold) { Send("BTN:" + N(input) + "," + (hold ? "1" : "0")); }

        /// <summary>A switch or sensor input opens (true) or closes (false): a sensor reports every input's state, a switch its change.</summary>
        public void SetInput(int input, bool open)
        {
            bool sensor;
            lock (_lock)
            {
                InputStates[input - 1] = open ? 1 : 0;
                sensor = InputTypes[input - 1] == (int)InputType.Sensor;
            }
            if (sensor) Send("BTS:" + string.Concat(InputStates.Select(N)));
            else Send("BTN:" + N(input) + "," + (open ? "1" : "0"));
        }

        /// <summary>A button of an RF remote near the module: its code is learned, and true returned, when learnrf is pending.</summary>
        public bool PressRemote(string code)
        {
            bool learning;
            lock (_lock) { learning = _learning; _learning = false; }
            if (learning) Send("RFL:" + code);
            else _network.Write(Ip + ": código RF " + code + " ignorado (sem aprendizado)");
            return learning;
        }

        // ---- UDP

        internal void OnDatagram(string text)
        {
            if (!Powered) return;
            if (text == HmProtocol.RequestConnection()) Announce();
            else if (text == HmProtocol.Reboot(Id)) { _network.Write(Ip + " recebeu: " + text); Restart(); }
        }

        private void Announce()
        {
            string con;
            lock (_lock)
            {
                if (!Powered) return;
                con = "CON:" + Info.Name + "," + Id + "," + Zigbee + "," + string.Concat(Levels.Select(l => l > 0 ? "Y" : "N"));
            }
            var bytes = Encoding.ASCII.GetBytes(con);
            try { _udp.Send(bytes, bytes.Length, _network.Driver); } catch (Exception) { return; }
            _network.Write(Ip + " anunciou: " + con);
        }

        // ---- TCP

        private async Task AcceptAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                lock (_lock) _links.Add(writer);
                var reader = new StreamReader(stream, Encoding.ASCII);
                try
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                        if (line.StartsWith("#", StringComparison.Ordinal)) OnCommand(line.Substring(1));
                }
                catch (Exception) { /* link closed */ }
                lock (_lock) _links.Remove(writer);
            }
        }

        private void Send(string line)
        {
            StreamWriter[] links;
            lock (_lock) links = _links.ToArray();
            foreach (var l in links)
            {
                try { lock (l) l.WriteLine(line); }
                catch (Exception) { /* link closing */ }
            }
        }

        private void OnCommand(string command)
        {
            _network.Write(Ip + " recebeu: #" + command);
            var p = command.Split(',');
            int a = p.Length > 1 ? Int(p[1]) : 0;
            int b = p.Length > 2 ? Int(p[2]) : 0;
            switch (p[0])
            {
                case "STT":
                    string analog;
                    lock (_lock) analog = AnalogType == 0 ? "X" : "TNL"[AnalogType - 1] + N(Reading);
                    Send("STT:" + analog + "," + Bit(Fuse1Ok) + "," + Bit(Fuse2Ok) + ",1");
                    break;
                case "VER": Send("VER:" + Info.Name + "," + Firmware); break;
                case "PCT?": if (ValidOutput(a)) Send("PCT:" + N(a) + "," + N(Levels[a - 1])); break;
                case "CFGIN":
                    lock (_lock) for (int i = 0; i < InputTypes.Length && i < p[1].Length; i++) InputTypes[i] = p[1][i] - '0';
                    Send("ACK");
                    break;
                case "CFGAN": lock (_lock) AnalogType = a; Send("ACK"); break;
                case "CFGOUT": if (ValidOutput(a)) lock (_lock) OutputInit[a - 1] = b; Send("ACK"); break;
                case "MEM": if (a >= 0 && a < Memory.Length) lock (_lock) Memory[a] = p[2]; Send("ACK"); break;
                case "OUT": SetLevel(a, b); break;
                case "TGL": if (ValidOutput(a)) SetLevel(a, Levels[a - 1] > 0 ? 0 : 100); break;
                case "STOP": if (ValidOutput(a)) Send("PCT:" + N(a) + "," + N(Levels[a - 1])); break;
                case "PULSE":
                    SetLevel(a, 100);
                    Task.Delay(b).ContinueWith(_ => SetLevel(a, 0));
                    break;
                case "BLIND":
                    var action = p.Length > 3 ? p[3] : "S";
                    SetLevel(action == "O" ? b : a, 0);
                    if (action == "O") SetLevel(a, 100);
                    else if (action == "C") SetLevel(b, 100);
                    else SetLevel(b, 0);
                    break;
                case "RF": lock (_lock) RfSent.Add(command.Substring(3)); Send("ACK"); break;
                case "learnrf": lock (_lock) _learning = true; Send("ACK"); break;
                case "ZBCREATE":
                case "ZBJOIN":
                case "ZBRESET":
                    Zigbee = p[0] == "ZBRESET" ? "000000" : p[1];
                    _network.Write(Ip + ": Zigbee " + Zigbee + ", reiniciando");
                    Task.Delay(200).ContinueWith(_ => Restart());
                    break;
                default: Send("ERR:" + command); break;
            }
        }

        private void SetLevel(int output, int level)
        {
            if (!ValidOutput(output)) return;
            level = Info.Dimmable ? Math.Max(0, Math.Min(100, level)) : (level > 0 ? 100 : 0);
            lock (_lock) Levels[output - 1] = level;
            Send("PCT:" + N(output) + "," + N(level));
        }

        private bool ValidOutput(int output) { return output >= 1 && output <= Levels.Length; }
        private static string N(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        private static string Bit(bool value) { return value ? "1" : "0"; }

        private static int Int(string text)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : -1;
        }
    }
}

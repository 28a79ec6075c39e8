/*
 * Models the configuration of a set of modules and drives the live connection to each one. HmLink
 * owns one connection: Start launches a retry loop that opens a stream and runs a session. The
 * session writes queued commands and keep-alives, splits incoming text into lines, and reports
 * connect and disconnect through events that a generation counter filters. HmSystem is the
 * persisted root: it holds the modules and four Zigbee network entries keyed A to D. Its JSON
 * round-trip goes through HmModule.ToJson and FromJson, and both classes implement Clone as
 * serialize-then-parse. HmZigbee supplies the key set, text parsing and labels used for those
 * networks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.HomeManager.Core
{
    // ============================================================
    //  Zigbee network keys
    // ============================================================
    public static class HmZigbee
    {
        /// <summary>
        /// The four valid network keys. Choices adds None for selection lists, but IsKey checks
        /// only Keys, so None is never treated as a key.
        /// </summary>
        public static readonly string[] Keys = { "A", "B", "C", "D" };
        public static readonly string[] Choices = { "A", "B", "C", "D", None };

        public const string None = "NONE";
        public const string Coordinator = "COORD";
        public const string Member = "MEMBER";

        public static bool IsKey(string key)
        {
            return Array.IndexOf(Keys, key) >= 0;
        }

        /// <summary>
        /// Returns a key A-D, None, or null when the text is empty or unrecognized. Matching is
        /// case-insensitive after trimming: "rede c" gives "C" and "b" gives "B". "-", "0" or
        /// anything starting with NENHUM gives None. "REDEC" gives null, because the key letter
        /// must stand alone or follow a space.
        /// </summary>
        public static string ParseNetwork(string text)
        {
            var u = (text ?? string.Empty).Trim().ToUpperInvariant();
            if (u.Length == 0) return null;
            if (u == None || u.StartsWith("NENHUM", StringComparison.Ordinal) || u == "-" || u == "0")
                return None;
            var last = u.Substring(u.Length - 1);
            if (IsKey(last) && (u.Length == 1 || u[u.Length - 2] == ' ')) return last;   // "REDE C"
            return null;
        }

        public static string NetworkName(string key, bool pt)
        {
            // Any value outside A-D, including None, empty text or null, is labelled as no
            // network.
            return IsKey(key) ? (pt ? "Rede " : "Network ") + key : (pt ? "Nenhuma" : "None");
        }

        public static string RoleName(string role, bool pt)
        {
            // Any role other than Coordinator, including empty text, is named as a member.
            if (role == Coordinator) return pt ? "Coordenador" : "Coordinator";
            return pt ? "Membro" : "Member";
        }
    }

    /// <summary>
    ///  LAN client for one HM module channel (default port 29090). An idle keep-alive command is
    ///  sent periodically; commands are dropped while the link is disconnected.
    /// </summary>
    ///
    /// <remarks>
    ///  Lifecycle: <see cref="Start"/>, <see cref="Stop"/>, <see cref="Dispose"/>. Failures while
    ///  handling a received line or a connection change are caught and logged instead of propagating.
    /// </remarks>
    public sealed class HmLink : IDisposable
    {
        public int Port { get; set; } = 29090;
        /// <summary>
        /// Pause after each written command before the session waits for the next one.
        /// </summary>
        public TimeSpan CommandDelay { get; set; } = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Idle time after which KeepAliveCommand is written. It is also the base of the silence
        /// watchdog, which fires after three intervals without received data, 165 seconds with the
        /// default.
        /// </summary>
        public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(55);
        public string KeepAliveCommand { get; set; } = HmProtocol.Status();
        public bool SilenceWatchdog { get; set; } = true;
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The reconnect delay starts at RetryMin, doubles after each attempt up to RetryMax, and
        /// resets to RetryMin after a successful connect. With the defaults the waits are 5, 10,
        /// 20, 40, 60, 60 seconds.
        /// </summary>
        public TimeSpan RetryMin { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan RetryMax { get; set; } = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Checked in Send and before each keep-alive write. Returning false drops commands and
        /// skips keep-alives, while the connection itself stays open.
        /// </summary>
        public Func<bool> CommandsAllowed { get; set; } = delegate { return true; };

        public string Name { get; set; }

        public event Action<bool> ConnectionChanged;
        public event Action<string> LineReceived;

        private readonly IHmNetwork _network;
        private readonly Action<string> _log;
        private readonly object _lock = new object();
        /// <summary>
        /// Send releases the semaphore once per enqueued command and the session waits on it. A
        /// wait that times out therefore means the keep-alive is due.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private readonly Queue<string> _queue = new Queue<string>();
        private CancellationTokenSource _cts;
        private Task _loop = Task.CompletedTask;
        private string _host = string.Empty;
        private bool _connected;
        private bool _disposed;
        /// <summary>
        /// Increased on every Start and Stop. Each loop carries the value it was started with, so
        /// SetConnected ignores reports from a loop that has since been replaced or stopped.
        /// </summary>
        private int _generation;

        /// <summary>
        /// Longest line kept; characters beyond it are dropped until the next CR or LF.
        /// </summary>
        const int MaxLine = 4096;

        public HmLink(IHmNetwork network, string name, Action<string> log)
        {
            _network = network;
            Name = name;
            _log = log;
        }

        public string Host { get { lock (_lock) return _host; } }
        public bool IsConnected { get { lock (_lock) return _connected; } }

        public void Start(string host)
        {
            // Keeping the same host keeps the connection: restarting the loop on an
            // already-running session would only force it to drop.
            lock (_lock)
            {
                if (_disposed) return;
                if (_cts != null && string.Equals(_host, host, StringComparison.Ordinal)) return;
            }

            // Stop cancels any previous loop and advances the generation before a new loop is
            // launched, without waiting for the old one to finish. Late reports from the old loop
            // are therefore discarded.
            Stop();

            lock (_lock)
            {
                // Checked again because the lock was released during Stop, and Dispose may have
                // run in between.
                if (_disposed) return;
                // A null host is stored as empty text.
                _host = host ?? string.Empty;
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                var generation = ++_generation;
                _loop = Task.Run(() => RunAsync(generation, token));
            }
        }

        public void Stop()
        {
            CancellationTokenSource cts;
            int generation;
            lock (_lock)
            {
                // The token source is taken and cleared under the lock, so concurrent Stop calls
                // cancel it only once. Commands still queued are discarded.
                cts = _cts;
                _cts = null;
                _queue.Clear();
                generation = ++_generation;
            }
            // When nothing was running, the generation is still advanced but no disconnect event
            // is raised.
            if (cts == null) return;

            cts.Cancel();
            // Reports the disconnect immediately using the new generation. The cancelled session's
            // own later disconnect carries an old generation and is ignored.
            SetConnected(generation, false);
        }

        /// <summary>
        ///  Queues a command for the module. Returns <c>false</c> when it cannot be delivered right
        ///  now; the command is then dropped rather than queued.
        /// </summary>
        public bool Send(string command)
        {
            // Rejected commands are never kept for later. Empty text, CommandsAllowed returning
            // false, or a disconnected link each return false, and only the last case is logged.
            if (string.IsNullOrEmpty(command)) return false;
            if (!CommandsAllowed()) return false;

            lock (_lock)
            {
                if (!_connected)
                {
                    if (_log != null) _log(Name + ": sem conexão, comando descartado: " + HmProtocol.Printable(command));
                    return false;
                }
                // The semaphore is released outside the lock, and the session takes one command
                // per release.
                _queue.Enqueue(command);
            }
            _signal.Release();
            return true;
        }

        /// <summary>
        ///  Connection loop: connect, run the session and retry with a doubling delay until stopped.
        /// </summary>
        private async Task RunAsync(int generation, CancellationToken token)
        {
            var retry = RetryMin;
            while (!token.IsCancellationRequested)
            {
                Stream stream = null;
                try
                {
                    // A connect failure while not cancelled is logged and followed by the backoff
                    // delay. Any exception once the token is cancelled ends the loop silently. A
                    // null stream is handled like a failed connect.
                    stream = await _network.ConnectAsync(Host, Port, ConnectTimeout, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    if (_log != null) _log(Name + ": falha ao conectar em " + Host + ":" + Port + " - " + ex.Message);
                }
                catch { return; }

                if (stream != null)
                {
                    // A successful connect resets the backoff, so the reconnect after this session
                    // waits only RetryMin.
                    retry = RetryMin;
                    await SessionAsync(generation, stream, token).ConfigureAwait(false);
                }

                // After a session ends on its own (remote close, watchdog or error), the loop
                // waits and reconnects. After Stop it returns here instead.
                if (token.IsCancellationRequested) return;

                try { await Task.Delay(retry, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                // The delay doubles in ticks and is capped at RetryMax.
                retry = TimeSpan.FromTicks(Math.Min(RetryMax.Ticks, retry.Ticks * 2));
            }
        }

        /// <summary>
        ///  Drives one established session: a reader task parses CR/LF-terminated lines, the main
        ///  loop sends queued commands, a periodic keep-alive command keeps the link busy and, when
        ///  <see cref="SilenceWatchdog"/> is on, a module that stays silent for three keep-alive
        ///  intervals is treated as lost and the session ends.
        /// </summary>
        private async Task SessionAsync(int generation, Stream stream, CancellationToken outer)
        {
            using (stream)
            using (var session = CancellationTokenSource.CreateLinkedTokenSource(outer))
            {
                var token = session.Token;
                // The queue is cleared before the session reports connected, so only commands sent
                // during this session are written.
                lock (_lock) _queue.Clear();

                // From here Send accepts commands, provided this generation is still current.
                SetConnected(generation, true);
                if (_log != null) _log(Name + ": conectado em " + Host + ":" + Port);

                // UTC ticks of the last received data, shared by the reader task and the writer
                // loop. Both sides use Interlocked because a long is read and written from two
                // threads.
                var lastRx = DateTime.UtcNow.Ticks;

                var reader = Task.Run(async delegate
                {
                    var buffer = new byte[1024];
                    var line = new StringBuilder();
                    try
                    {
                        while (!token.IsCancellationRequested)
                        {
                            var read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                            // Zero bytes means the peer closed the stream. Leaving the loop
                            // cancels the session, so the writer loop ends too.
                            if (read <= 0) break;
                            Interlocked.Exchange(ref lastRx, DateTime.UtcNow.Ticks);

                            var text = HmProtocol.FromBytes(buffer, 0, read);
                            for (var i = 0; i < text.Length; i++)
                            {
                                var c = text[i];
                                // CR and LF both end a line, and consecutive terminators produce
                                // no empty lines, so CRLF yields one line.
                                if (c == '\r' || c == '\n')
                                {
                                    if (line.Length > 0) { RaiseLine(line.ToString()); line.Clear(); }
                                }
                                else if (line.Length < MaxLine) line.Append(c);
                            }
                        }
                    }
                    catch { /* session ended */ }
                    // Cancelling on every reader exit, including read errors, stops the writer
                    // loop and ends the session.
                    session.Cancel();
                });

                var nextKeepAlive = DateTime.UtcNow + KeepAlive;
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Time left until the next keep-alive, floored at zero so WaitAsync gets a
                        // valid timeout.
                        var wait = nextKeepAlive - DateTime.UtcNow;
                        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;

                        // A false result means the wait timed out with no command signalled: check
                        // the watchdog first, then send a keep-alive.
                        if (!await _signal.WaitAsync(wait, token).ConfigureAwait(false))
                        {
                            // Silence is measured from the last received bytes, not from the last
                            // keep-alive sent. Any incoming data, including replies to
                            // keep-alives, keeps the session open.
                            if (SilenceWatchdog && DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastRx), DateTimeKind.Utc) > TimeSpan.FromTicks(KeepAlive.Ticks * 3))
                            {
                                if (_log != null) _log(Name + ": sem resposta do módulo, reconectando");
                                break;
                            }

                            // The deadline advances even when CommandsAllowed blocks the
                            // keep-alive. The check then repeats once per interval instead of
                            // looping with a zero wait.
                            nextKeepAlive = DateTime.UtcNow + KeepAlive;
                            if (CommandsAllowed()) await WriteAsync(stream, KeepAliveCommand, token).ConfigureAwait(false);
                        }
                        else
                        {
                            string command;
                            // The queue can be empty after a release if Stop or a new session
                            // cleared it. That release is then consumed without writing anything.
                            lock (_lock) command = _queue.Count > 0 ? _queue.Dequeue() : null;

                            if (command != null)
                            {
                                await WriteAsync(stream, command, token).ConfigureAwait(false);
                                // Any written command postpones the keep-alive by a full interval.
                                nextKeepAlive = DateTime.UtcNow + KeepAlive;

                                // The delay spaces consecutive commands. Commands sent during it
                                // stay queued until the next wait.
                                if (CommandDelay > TimeSpan.Zero)
                                    await Task.Delay(CommandDelay, token).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { /* stopping */ }
                catch (Exception ex) { if (_log != null) _log(Name + ": erro na conexão - " + ex.Message); }

                // Cancels the reader in case the writer loop ended first, then waits for it. This
                // ensures no line from this session is raised after its disconnect event.
                session.Cancel();
                try { await reader.ConfigureAwait(false); } catch { }

                // Ignored when Stop has already advanced the generation.
                SetConnected(generation, false);
                // The disconnect is logged only when the session ended on its own, not after Stop.
                if (!outer.IsCancellationRequested && _log != null) _log(Name + ": desconectado");
            }
        }

        private async Task WriteAsync(Stream stream, string command, CancellationToken token)
        {
            // HmProtocol.Frame and ToBytes turn the command into wire bytes. Flushing pushes each
            // command out before the caller continues.
            var bytes = HmProtocol.ToBytes(HmProtocol.Frame(command));
            await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }

        private void RaiseLine(string line)
        {
            try
            {
                // The handler is copied first, so an unsubscribe on another thread cannot leave a
                // null delegate between the check and the call. Any exception it throws is logged,
                // so the reader keeps running.
                var handler = LineReceived;
                if (handler != null) handler(line);
            }
            catch (Exception ex)
            {
                if (_log != null) _log(Name + ": erro ao tratar '" + HmProtocol.Printable(line) + "' - " + ex.Message);
            }
        }

        private void SetConnected(int generation, bool connected)
        {
            lock (_lock)
            {
                // Events fire only on a real change and only for the current generation. The
                // handler runs outside the lock, so it may call back into the link.
                if (generation != _generation || _connected == connected) return;
                _connected = connected;
            }
            try
            {
                var handler = ConnectionChanged;
                if (handler != null) handler(connected);
            }
            catch (Exception ex) { if (_log != null) _log(Name + ": " + ex.Message); }
        }

        public void Dispose()
        {
            // Setting the flag before Stop makes any later Start return without launching a loop.
            lock (_lock) _disposed = true;
            Stop();
        }
    }

    // ============================================================
    //  HM modules on the Ethernet network
    // ============================================================
    /// <summary>One configured module and its input/output mapping.</summary>
    public sealed class HmModule
    {
        public int Slot { get; set; }
        public bool Manual { get; set; }

        public string Id { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public string Mac { get; set; } = string.Empty;

        /// <summary>Zigbee network key of the module and its role: <c>COORD</c> coordinator or <c>MEMBER</c>.</summary>
        public string Network { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;

        /// <summary>Configuration last applied to the module.</summary>
        public string AppliedNetId { get; set; } = string.Empty;
        public string AppliedRole { get; set; } = string.Empty;

        /// <summary>Marker carried over from a single-network configuration, no longer written.</summary>
        internal string LegacyNetwork { get; set; } = string.Empty;

        public bool ZbPending { get; set; }
        public int ZbTries { get; set; }
        public bool ZbGaveUp { get; set; }
        public bool RejoinOnReady { get; set; }

        /// <summary>Old single-server marker, read but no longer written.</summary>
        internal bool LegacyServer { get; set; }

        public bool Ready { get; set; }

        /// <summary>
        /// The comparison is exact, so a role stored in a different case is not a coordinator.
        /// </summary>
        public bool IsCoordinator { get { return Role == HmZigbee.Coordinator; } }

        /// <summary>Whether the inputs/outputs of this module were configured.</summary>
        public bool IoConfigured { get; set; }

        public bool DefaultIo { get; set; }

        public List<InputType> Inputs { get; set; } = new List<InputType>();
        public List<OutputInitState> OutputInit { get; set; } = new List<OutputInitState>();
        public AnalogType Analog { get; set; }

        /// <summary>Offset (°C) added to the received temperature.</summary>
        public int TemperatureOffset { get; set; }

        public List<HmRfBlind> Blinds { get; set; } = new List<HmRfBlind>();

        /// <summary>Next blind number to assign.</summary>
        public int NextBlind { get; set; } = 1;

        public HmRfBlind Blind(int number)
        {
            // Returns the first blind with that number, or null.
            return Blinds.FirstOrDefault(delegate(HmRfBlind b) { return b.Number == number; });
        }

        /// <summary>
        ///  Blinds on the module's built-in relay outputs. Output <c>2n-1</c> is the up/open relay,
        ///  output <c>2n</c> the down/close relay.
        /// </summary>
        public List<HmRelayBlind> RelayBlinds { get; set; } = new List<HmRelayBlind>();

        public HmRelayBlind RelayBlind(int pair)
        {
            return RelayBlinds.FirstOrDefault(delegate(HmRelayBlind b) { return b.Pair == pair; });
        }

        public bool IsBlindOutput(int output)
        {
            // Maps an output to its relay pair by integer division: outputs 1 and 2 give pair 1,
            // and 3 and 4 give pair 2.
            return RelayBlind((output + 1) / 2) != null;
        }

        /// <summary>
        /// Looked up from the catalog on every read. Normalize does nothing when the lookup yields
        /// null.
        /// </summary>
        public HmModelInfo Info { get { return HmModelInfo.Find(Model); } }

        /// <summary>Serial: "1" followed by the last three MAC bytes, else the last six id characters, else the IP.</summary>
        public string Serial
        {
            get
            {
                // A MAC with six colon-separated parts yields "1" plus its last three parts; for
                // example, parts "AA", "BB", "CC" give "1AABBCC". Other formats fall back to the
                // id, then the IP.
                var parts = (Mac ?? string.Empty).Split(':');
                if (parts.Length == 6) return "1" + parts[3] + parts[4] + parts[5];

                // Ids shorter than six characters are not used, and the IP is returned even when
                // it is empty.
                if (!string.IsNullOrEmpty(Id) && Id.Length >= 6) return Id.Substring(Id.Length - 6);
                return Ip;
            }
        }

        public string Name
        {
            get
            {
                // An empty model gives the prefix HM, so the name reads HM-<serial>.
                return (string.IsNullOrEmpty(Model) ? "HM" : Model) + "-" + Serial;
            }
        }

        /// <summary>Grows or shrinks the input/output lists to follow the model catalog.</summary>
        public void Normalize()
        {
            var info = Info;
            if (info == null) return;

            while (Inputs.Count < info.Inputs) Inputs.Add(InputType.Pulsador);
            if (Inputs.Count > info.Inputs) Inputs.RemoveRange(info.Inputs, Inputs.Count - info.Inputs);

            while (OutputInit.Count < info.Outputs) OutputInit.Add(OutputInitState.UltimoEstado);
            if (OutputInit.Count > info.Outputs) OutputInit.RemoveRange(info.Outputs, OutputInit.Count - info.Outputs);

            // Relay blinds whose pair no longer fits are removed. A model with 5 outputs keeps
            // only pairs 1 and 2, since 5 / 2 is 2.
            RelayBlinds.RemoveAll(delegate(HmRelayBlind b) { return b.Pair < 1 || b.Pair > info.Outputs / 2; });
        }

        public HmModule Clone()
        {
            // Deep copy by serializing to text and parsing back. Values not written by ToJson,
            // such as the legacy markers, are reset, and Normalize runs on the copy.
            return FromJson(MiniJson.Serialize(ToJson()));
        }

        internal Dictionary<string, object> ToJson()
        {
            // Numbers are stored as double and enums by name. The legacy markers are not written.
            return new Dictionary<string, object>
            {
                { "slot", (double)Slot },
                { "id", Id },
                { "model", Model },
                { "ip", Ip },
                { "mac", Mac },
                { "manual", Manual },
                { "network", Network },
                { "role", Role },
                { "appliedNetId", AppliedNetId },
                { "appliedRole", AppliedRole },
                { "zbPending", ZbPending },
                { "zbTries", (double)ZbTries },
                { "zbGaveUp", ZbGaveUp },
                { "rejoinOnReady", RejoinOnReady },
                { "ready", Ready },
                { "ioConfigured", IoConfigured },
                { "defaultIo", DefaultIo },
                { "inputs", Inputs.Select(delegate(InputType i) { return (object)i.ToString(); }).ToList() },
                { "outputInit", OutputInit.Select(delegate(OutputInitState o) { return (object)o.ToString(); }).ToList() },
                { "analog", Analog.ToString() },
                { "tempOffset", (double)TemperatureOffset },
                { "blinds", Blinds.Select(delegate(HmRfBlind b) { return (object)b.ToJson(); }).ToList() },
                { "nextBlind", (double)NextBlind },
                { "relayBlinds", RelayBlinds.OrderBy(delegate(HmRelayBlind b) { return b.Pair; }).Select(delegate(HmRelayBlind b)
                    {
                        // Relay blinds are written sorted by pair, each as its pair and its travel
                        // seconds.
                        return (object)new Dictionary<string, object>
                        {
                            { "pair", (double)b.Pair },
                            { "travel", (double)b.TravelSeconds },
                        };
                    }).ToList() },
            };
        }

        internal static HmModule FromJson(Dictionary<string, object> o)
        {
            // When a lookup yields null, the property takes a default of empty text, false or
            // zero.
            var m = new HmModule
            {
                Slot = (int)(JsonExtensions.Num(o, "slot") ?? 0),
                Id = JsonExtensions.Str(o, "id") ?? string.Empty,
                Model = JsonExtensions.Str(o, "model") ?? string.Empty,
                Ip = JsonExtensions.Str(o, "ip") ?? string.Empty,
                Mac = JsonExtensions.Str(o, "mac") ?? string.Empty,
                Manual = JsonExtensions.Bool(o, "manual") ?? false,
                Network = JsonExtensions.Str(o, "network") ?? string.Empty,
                Role = JsonExtensions.Str(o, "role") ?? string.Empty,
                AppliedNetId = JsonExtensions.Str(o, "appliedNetId") ?? string.Empty,
                AppliedRole = JsonExtensions.Str(o, "appliedRole") ?? string.Empty,
                ZbPending = JsonExtensions.Bool(o, "zbPending") ?? false,
                ZbTries = (int)(JsonExtensions.Num(o, "zbTries") ?? 0),
                ZbGaveUp = JsonExtensions.Bool(o, "zbGaveUp") ?? false,
                RejoinOnReady = JsonExtensions.Bool(o, "rejoinOnReady") ?? false,
                LegacyServer = JsonExtensions.Bool(o, "zbServer") ?? false,
                LegacyNetwork = JsonExtensions.Str(o, "zbNetwork") ?? string.Empty,
                Ready = JsonExtensions.Bool(o, "ready") ?? false,
                IoConfigured = JsonExtensions.Bool(o, "ioConfigured") ?? false,
                DefaultIo = JsonExtensions.Bool(o, "defaultIo") ?? false,
                TemperatureOffset = (int)(JsonExtensions.Num(o, "tempOffset") ?? 0),
            };

            foreach (var i in JsonExtensions.StrList(o, "inputs"))
            {
                InputType value;
                // Unknown names become Desabilitado instead of failing the load. Normalize then
                // fixes the count.
                m.Inputs.Add(Enum.TryParse(i, out value) ? value : InputType.Desabilitado);
            }

            foreach (var i in JsonExtensions.StrList(o, "outputInit"))
            {
                OutputInitState value;
                // Unknown output states become UltimoEstado.
                m.OutputInit.Add(Enum.TryParse(i, out value) ? value : OutputInitState.UltimoEstado);
            }

            {
                AnalogType value;
                // An analog name that does not parse leaves Analog at its default value.
                if (Enum.TryParse(JsonExtensions.Str(o, "analog") ?? string.Empty, out value)) m.Analog = value;
            }

            foreach (var item in JsonExtensions.Arr(o, "blinds") ?? new List<object>())
            {
                var b = item as Dictionary<string, object>;
                // Entries that are not objects are skipped.
                if (b != null) m.Blinds.Add(HmRfBlind.FromJson(b));
            }

            foreach (var item in JsonExtensions.Arr(o, "relayBlinds") ?? new List<object>())
            {
                var b = item as Dictionary<string, object>;
                if (b == null) continue;
                var pair = JsonExtensions.Num(b, "pair");
                // Entries without a pair are skipped, and a missing travel time becomes
                // DefaultTravel.
                if (!pair.HasValue) continue;
                m.RelayBlinds.Add(new HmRelayBlind
                {
                    Pair = (int)pair.Value,
                    TravelSeconds = (int)(JsonExtensions.Num(b, "travel") ?? HmRelayBlind.DefaultTravel),
                });
            }

            // NextBlind is at least 1 and above every loaded blind number. A stored 2 with blinds
            // 1 and 5 gives 6.
            m.NextBlind = Math.Max(1, (int)(JsonExtensions.Num(o, "nextBlind") ?? 1));
            foreach (var b in m.Blinds) m.NextBlind = Math.Max(m.NextBlind, b.Number + 1);

            // Normalize runs last, so the lists match the catalog model even when the stored lists
            // are short or too long.
            m.Normalize();
            return m;
        }

        private static HmModule FromJson(string json)
        {
            var o = MiniJson.Parse(json) as Dictionary<string, object>;
            // Text that does not parse to an object yields an empty module.
            return o == null ? new HmModule() : FromJson(o);
        }
    }

    /// <summary>
    ///  A blind on a module's built-in relays. The up relay is <c>2n-1</c> and the down relay
    ///  <c>2n</c>; <see cref="TravelSeconds"/> is its configured travel time.
    /// </summary>
    public sealed class HmRelayBlind
    {
        public const int DefaultTravel = 30;

        public int Pair { get; set; }
        public int TravelSeconds { get; set; } = DefaultTravel;

        /// <summary>
        /// Pair 3 opens with output 5 and closes with output 6.
        /// </summary>
        public int OpenOutput { get { return Pair * 2 - 1; } }
        public int CloseOutput { get { return Pair * 2; } }
    }

    //
    //  Zigbee networks and systems
    //
    /// <summary>
    ///  One Zigbee network of the driver: the netId its modules must join and the id of its
    ///  coordinator module.
    /// </summary>
    public sealed class HmZbNetwork
    {
        /// <summary>Zigbee network id; empty while not configured.</summary>
        public string NetId { get; set; } = string.Empty;

        /// <summary>Id of the module acting as the Zigbee coordinator of this network; empty while not chosen.</summary>
        public string Coordinator { get; set; } = string.Empty;
    }

    /// <summary>
    ///  Configuration of a system of HM modules on the Ethernet network.
    /// </summary>
    public sealed class HmSystem
    {
        public List<HmModule> Modules { get; set; } = new List<HmModule>();

        /// <summary>The four Zigbee networks (<see cref="HmZigbee.Keys"/>).</summary>
        public Dictionary<string, HmZbNetwork> Networks { get; } = new Dictionary<string, HmZbNetwork>(StringComparer.Ordinal);

        /// <summary>Slot number for the next module added.</summary>
        public int NextSlot { get; set; } = 1;

        public HmSystem()
        {
            // All four keys are created up front, so indexing Networks by any key in Keys never
            // fails in ToJson or FromJson.
            foreach (var key in HmZigbee.Keys) Networks[key] = new HmZbNetwork();
        }

        /// <summary>The network under this key, or <c>null</c> for anything but A-D.</summary>
        public HmZbNetwork Net(string key)
        {
            HmZbNetwork n;
            return key != null && Networks.TryGetValue(key, out n) ? n : null;
        }

        /// <summary>The module with this id (case-insensitive), or <c>null</c>.</summary>
        public HmModule ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Returns the first match when several modules share an id.
            return Modules.FirstOrDefault(delegate(HmModule m) { return string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase); });
        }

        public HmModule BySlot(int slot)
        {
            return Modules.FirstOrDefault(delegate(HmModule m) { return m.Slot == slot; });
        }

        public HmModule ByIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return null;
            // The IP comparison is exact and case-sensitive.
            return Modules.FirstOrDefault(delegate(HmModule m) { return m.Ip == ip; });
        }

        public string ToJson()
        {
            // The networks entry is written for all four keys. Its presence marks the text as the
            // multi-network format when it is read back.
            return MiniJson.Serialize(new Dictionary<string, object>
            {
                {
                    "networks", HmZigbee.Keys.ToDictionary(k => k, k => (object)new Dictionary<string, object>
                    {
                        { "netId", Networks[k].NetId },
                        { "coordinator", Networks[k].Coordinator },
                    })
                },
                { "nextSlot", (double)NextSlot },
                { "modules", Modules.Select(delegate(HmModule m) { return (object)m.ToJson(); }).ToList() },
            });
        }

        public static HmSystem FromJson(string json)
        {
            var system = new HmSystem();
            // Empty or whitespace text gives a new system with NextSlot 1 and four blank networks.
            if (string.IsNullOrWhiteSpace(json)) return system;

            try
            {
                var o = MiniJson.Parse(json) as Dictionary<string, object>;
                if (o == null) return system;

                object nets;
                // A missing key or a non-object entry leaves that network blank.
                if (o.TryGetValue("networks", out nets))
                {
                    var networks = nets as Dictionary<string, object>;
                    if (networks != null)
                        foreach (var key in HmZigbee.Keys)
                        {
                            object node;
                            if (!networks.TryGetValue(key, out node)) continue;
                            var no = node as Dictionary<string, object>;
                            if (no == null) continue;
                            system.Networks[key].NetId = JsonExtensions.Str(no, "netId") ?? string.Empty;
                            system.Networks[key].Coordinator = JsonExtensions.Str(no, "coordinator") ?? string.Empty;
                        }
                }

                system.NextSlot = Math.Max(1, (int)(JsonExtensions.Num(o, "nextSlot") ?? 1));
                foreach (var item in JsonExtensions.Arr(o, "modules") ?? new List<object>())
                {
                    var m = item as Dictionary<string, object>;
                    if (m != null) system.Modules.Add(HmModule.FromJson(m));
                }
                // NextSlot ends above the highest loaded slot. A stored 3 with slots 1 and 7 gives
                // 8.
                foreach (var m in system.Modules) system.NextSlot = Math.Max(system.NextSlot, m.Slot + 1);

                // Only text without a networks key is treated as the single-network format and
                // migrated.
                if (!o.ContainsKey("networks"))
                    system.MigrateSingleNetwork(JsonExtensions.Str(o, "defaultServer") ?? string.Empty, JsonExtensions.Str(o, "defaultNetwork") ?? string.Empty);
            }
            catch (FormatException) { /* corrupted configuration: start from an empty system */ }

            // On FormatException, the system is returned as far as it had been filled.
            return system;
        }

        /// <summary>
        ///  Upgrades a configuration stored in the single-network format: the old default
        ///  netId/server pair becomes network A and the modules of that network join it.
        /// </summary>
        private void MigrateSingleNetwork(string server, string network)
        {
            // Nothing is migrated when the old network text is empty.
            if (string.IsNullOrEmpty(network)) return;

            var first = Networks[HmZigbee.Keys[0]];
            first.NetId = network;
            // The coordinator is set only if the old server id matches a loaded module, and it
            // takes that module's own casing.
            first.Coordinator = ById(server)?.Id ?? string.Empty;

            foreach (var m in Modules)
            {
                // Only modules whose legacy marker equals the old network exactly join network A.
                // Their applied values are set to the migrated network and role.
                if (m.LegacyNetwork != network) continue;
                m.Network = HmZigbee.Keys[0];
                m.Role = string.Equals(m.Id, first.Coordinator, StringComparison.OrdinalIgnoreCase) ? HmZigbee.Coordinator : HmZigbee.Member;
                m.AppliedNetId = network;
                m.AppliedRole = m.Role;
            }
        }

        public HmSystem Clone()
        {
            // Deep copy through JSON. The text always carries a networks key, so the copy is never
            // migrated again.
            return FromJson(ToJson());
        }
    }
}

/*
 * Tracks a set of home-automation modules and keeps each one connected and configured. The shared
 * model (_system) is keyed by slot, and beside it sit per-slot runtime dictionaries for link,
 * output levels, input values and online timer, all guarded by _lock. UDP announcements are queued
 * and resolved one by one to a module record. Each resolution may assign a Zigbee role, send a
 * one-shot create/join command, or open the persistent HmLink for that slot. Received lines update
 * the runtime state and surface as events, which are always raised after the lock is released.
 * Load is expected before Start, since Start connects the modules already in the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.HomeManager.Core
{
    public sealed class HmController : IDisposable
    {
        /// <summary>
        /// Limit on automatic create/join attempts per module: with ZbTries at 0, 1 and 2 a command
        /// is sent, and the fourth evaluation sets ZbGaveUp instead.
        /// </summary>
        public const int ZigbeeMaxTries = 3;

        private readonly IHmNetwork _network;
        private readonly Action<string> _log;
        /// <summary>
        /// Guards every dictionary below plus _system, _udp, _replacingSlot and _learning;
        /// callbacks and events are invoked only after it is released.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// One HmLink per slot, created lazily in Connect and dropped only by Disconnect with
        /// forget, or all at once by Dispose.
        /// </summary>
        private readonly Dictionary<int, HmLink> _links = new Dictionary<int, HmLink>();
        /// <summary>
        /// Runtime state per slot, sized to the model's output count by EnsureState; the Levels
        /// array is 1-based from the outside (output n is index n-1).
        /// </summary>
        private readonly Dictionary<int, HmModuleState> _states = new Dictionary<int, HmModuleState>();
        /// <summary>
        /// Last reported value per input, with -1 meaning unknown, so that repeated BTS reports
        /// raise InputChanged only on a real change.
        /// </summary>
        private readonly Dictionary<int, int[]> _inputStates = new Dictionary<int, int[]>();
        /// <summary>
        /// Pending OnlineDelay wait per slot; any link change cancels it, so only a connection that
        /// stays up long enough triggers OnModuleOnline.
        /// </summary>
        private readonly Dictionary<int, CancellationTokenSource> _onlineTimers = new Dictionary<int, CancellationTokenSource>();
        private readonly Random _random = new Random();
        private HmSystem _system = new HmSystem();
        private IHmUdpChannel _udp;
        /// <summary>
        /// Tail of a task chain that runs announcement handling strictly one at a time, in the
        /// order the datagrams arrived.
        /// </summary>
        private Task _conQueue = Task.CompletedTask;
        /// <summary>
        /// Slot waiting for a replacement; the next announcement from an unknown id with the same
        /// model takes over this record.
        /// </summary>
        private int? _replacingSlot;
        private bool _started;
        private bool _disposed;
        private List<string> _manualIps = new List<string>();
        /// <summary>
        /// Pending RF learn request; LearnBlind stores the blind number in the second field, and
        /// OnRfLearned reads it back as that number.
        /// </summary>
        private (int Slot, int Output, RfAction Action)? _learning;

        /// <summary>
        /// When false, an announcement from an unknown id that matches neither a manual IP entry
        /// nor a pending replacement is dropped without creating a module.
        /// </summary>
        public bool AcceptNewModules { get; set; } = true;
        public RampRate DimmerRamp { get; set; } = RampRate.MuitoRapido;
        /// <summary>
        /// Checked before searches, Zigbee one-shots, configuration and memory writes, and handed
        /// to every link; the log texts call a false result a licence refusal.
        /// </summary>
        public Func<bool> CommandsAllowed { get; set; } = () => true;
        public int TcpPort { get; set; } = 29090;
        public int UdpPort { get; set; } = 39090;
        /// <summary>
        /// These link settings are copied into an HmLink only when Connect creates it, so later
        /// changes reach only links created afterwards.
        /// </summary>
        public TimeSpan CommandDelay { get; set; } = TimeSpan.FromMilliseconds(250);
        public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(55);
        public TimeSpan RetryMin { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// How long a connection must stay up before the status, version and output queries and the
        /// configuration write are sent.
        /// </summary>
        public TimeSpan OnlineDelay { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Used by SendOneShotAsync: a wait after connecting before the write, and a wait after the
        /// write before the stream is closed.
        /// </summary>
        public TimeSpan OneShotSendDelay { get; set; } = TimeSpan.FromSeconds(2);
        public TimeSpan OneShotCloseDelay { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Holds the exception message when the UDP port could not be opened in Start, and empty
        /// text otherwise.
        /// </summary>
        public string DiscoveryError { get; private set; } = string.Empty;

        /// <summary>
        /// SystemChanged always receives a clone made under the lock; the other events carry only
        /// slot numbers and values.
        /// </summary>
        public event Action<HmSystem> SystemChanged;
        public event Action<int> ModuleStateChanged;
        public event Action<int, int, int> OutputChanged;
        public event Action<int, int, InputType, int> InputChanged;
        public event Action<string> Activity;

        public HmController(IHmNetwork network, Action<string> log)
        {
            _network = network;
            _log = log;
        }

        /// <summary>
        /// Returns a deep copy, so callers cannot change the shared model without going through the
        /// controller.
        /// </summary>
        public HmSystem System { get { lock (_lock) return _system.Clone(); } }

        /// <summary>
        /// Returns the stored state object itself, unlike System and Module which hand out clones;
        /// null for an unknown slot.
        /// </summary>
        public HmModuleState State(int slot)
        {
            lock (_lock) return _states.TryGetValue(slot, out var s) ? s : null;
        }

        /// <summary>
        /// Output is 1-based; an unknown slot or an out-of-range output reads as 0, so output 3 on
        /// a two-output module gives 0.
        /// </summary>
        public int Level(int slot, int output)
        {
            lock (_lock)
                return _states.TryGetValue(slot, out var s) && output >= 1 && output <= s.Levels.Length ? s.Levels[output - 1] : 0;
        }

        public bool IsOnline(int slot)
        {
            lock (_lock) return _states.TryGetValue(slot, out var s) && s.Online;
        }

        public int? ReplacingSlot { get { lock (_lock) return _replacingSlot; } }

        /// <summary>
        /// Replaces the whole model with a clone and creates or resizes the state of each listed
        /// module. It raises no event and connects nothing, which is left to Start.
        /// </summary>
        public void Load(HmSystem system)
        {
            lock (_lock)
            {
                _system = system?.Clone() ?? new HmSystem();
                foreach (var m in _system.Modules)
                    EnsureState(m);
            }
        }

        // ------------------------------------------------------------ inicialização

        public void Start()
        {
            lock (_lock)
            {
                // Start runs at most once and never after Dispose; the flag is set under the lock
                // so two concurrent calls cannot both proceed.
                if (_started || _disposed) return;
                _started = true;
            }

            try
            {
                // A failure to open the UDP port is not fatal: discovery is off, but modules with
                // known IPs are still connected below.
                var udp = _network.OpenUdp(UdpPort);
                udp.Received += OnUdp;
                lock (_lock) _udp = udp;
                DiscoveryError = string.Empty;
            }
            catch (Exception ex)
            {
                DiscoveryError = ex.Message;
                Log("Busca UDP " + UdpPort + " indisponível: " + ex.Message + " (use os IPs na configuração)");
            }

            List<HmModule> manuals;
            // Only modules whose Zigbee step is settled (Ready) or abandoned (ZbGaveUp) get a
            // persistent link; pending ones wait for their next announcement.
            lock (_lock) manuals = _system.Modules.Where(m => (m.Ready || m.ZbGaveUp) && !string.IsNullOrEmpty(m.Ip)).ToList();
            foreach (var m in manuals)
                Connect(m.Slot, m.Ip);

            // Search returns quietly when no UDP channel was opened.
            Search();
        }

        // -------------------------------------------------------------- descoberta

        public void Search()
        {
            IHmUdpChannel udp;
            // The channel is read under the lock, but the broadcast itself runs outside it.
            lock (_lock) udp = _udp;
            if (udp == null) return;
            if (!CommandsAllowed())
            {
                Log("Busca não enviada (licença)");
                return;
            }
            try
            {
                // Replies to this broadcast come back as announcements through OnUdp.
                udp.Broadcast(HmProtocol.RequestConnection());
                RaiseActivity("search");
            }
            catch (Exception ex) { Log("Falha ao enviar REQCON: " + ex.Message); }
        }

        public void SetManualIps(IEnumerable<string> ips)
        {
            // Entries are trimmed, blank ones dropped and exact duplicates removed, so " a ", "a"
            // and "" become the single entry "a".
            var list = (ips ?? Enumerable.Empty<string>()).Select(i => i.Trim()).Where(i => i.Length > 0).Distinct().ToList();
            var added = new List<HmModule>();
            var removedSlots = new List<int>();
            bool changed = false;
            lock (_lock)
            {
                _manualIps = list;
                foreach (var ip in list)
                {
                    if (_system.ByIp(ip) == null)
                    {
                        // A new manual entry gets the next slot and is marked Ready, so it
                        // connects at once; its Id stays empty until an announcement from that IP
                        // fills it.
                        var m = new HmModule { Slot = _system.NextSlot++, Ip = ip, Manual = true, Ready = true };
                        _system.Modules.Add(m);
                        EnsureState(m);
                        added.Add(m);
                        changed = true;
                        Log("Módulo adicionado pelo IP " + ip);
                    }
                }
                // Only manual modules that never received an Id are removed when their IP leaves
                // the list; identified ones stay in the model.
                foreach (var m in _system.Modules.Where(m => m.Manual && string.IsNullOrEmpty(m.Id) && !list.Contains(m.Ip)).ToList())
                {
                    _system.Modules.Remove(m);
                    removedSlots.Add(m.Slot);
                    changed = true;
                }
            }
            // Removed slots lose their link, state and input cache; this runs after the lock is
            // released.
            foreach (var slot in removedSlots)
                Disconnect(slot, true);
            if (changed) RaiseSystem();
            // Before Start the new modules only wait, because Start connects everything that is
            // Ready with an IP.
            if (_started)
                foreach (var m in added)
                    Connect(m.Slot, m.Ip);
        }

        // -------------------------------------------------------------- anúncios

        private void OnUdp(string text, string ip)
        {
            var ann = HmProtocol.ParseCon(text);
            // Datagrams that do not parse as an announcement are ignored without a log entry.
            if (ann == null) return;

            lock (_lock)
            {
                if (_disposed) return;
                // Each handler starts only after the previous one finishes; HandleConnectionAsync
                // never throws, so one failure cannot stop the chain. After Dispose nothing more
                // is queued.
                _conQueue = _conQueue.ContinueWith(_ => HandleConnectionAsync(ann, ip), TaskScheduler.Default).Unwrap();
            }
        }

        /// <summary>
        /// Runs the same handling directly and bypasses _conQueue, so its caller is responsible for
        /// ordering.
        /// </summary>
        public Task HandleAnnouncementAsync(string text, string ip)
        {
            var ann = HmProtocol.ParseCon(text);
            return ann == null ? Task.CompletedTask : HandleConnectionAsync(ann, ip);
        }

        private async Task HandleConnectionAsync(HmAnnouncement con, string ip)
        {
            // All errors are logged here, so the task always completes successfully.
            try { await ProcessConnectionAsync(con, ip).ConfigureAwait(false); }
            catch (Exception ex) { Log("Erro ao tratar CON de " + ip + ": " + ex.Message); }
        }

        /// <summary>
        /// Resolves an announcement to a record in this order: known Id, then a manual entry with
        /// no Id at the same IP, then the pending replacement, then a new module. It then refreshes
        /// the IP and MAC, runs the Zigbee evaluation, and either links the module or sends a
        /// one-shot Zigbee command.
        /// </summary>
        private async Task ProcessConnectionAsync(HmAnnouncement con, string ip)
        {
            var info = HmModelInfo.Find(con.Model);
            // Unsupported models create no record, even when AcceptNewModules is true.
            if (info == null)
            {
                Log("Anúncio de modelo não suportado: " + con.Model + " (" + con.ModuleId + ", " + ip + ")");
                return;
            }

            bool changed = false;
            bool added = false;
            bool modelSet = false;
            string zigbeeCommand = null;
            HmModule module;
            int replacedSlot = 0;
            lock (_lock)
            {
                module = _system.ById(con.ModuleId);
                if (module == null)
                {
                    // módulo adicionado pelo IP: ganha o ID agora
                    var byIp = _system.Modules.FirstOrDefault(m => m.Manual && string.IsNullOrEmpty(m.Id) && m.Ip == ip);
                    if (byIp != null)
                    {
                        module = byIp;
                        module.Id = con.ModuleId;
                        module.Model = info.Name;
                        module.Normalize();
                        // Sized for the model here, since the version reply will find it already set.
                        EnsureState(module);
                        modelSet = true;
                        changed = true;
                    }
                    else
                    {
                        // The replacement must report the same model, compared case-insensitively;
                        // otherwise the pending replacement stays and the module is handled as
                        // new.
                        var rec = _replacingSlot is int slot ? _system.BySlot(slot) : null;
                        if (rec != null && string.Equals(rec.Model, info.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            module = rec;
                            replacedSlot = rec.Slot;
                            Log("Módulo " + rec.Name + " trocado: id " + rec.Id + " -> " + con.ModuleId);
                            // Must run before the Id is overwritten, because it compares the
                            // network coordinator with the old Id.
                            InheritFromReplaced(module, con.ModuleId);
                            module.Id = con.ModuleId;
                            // Clearing Mac forces the lookup below. Ready and IoConfigured are
                            // reset so that the Zigbee step and the configuration write both run
                            // again for the new hardware.
                            module.Mac = string.Empty;
                            module.Ready = false;
                            module.IoConfigured = false;
                            _replacingSlot = null;
                            changed = true;
                        }
                        else
                        {
                            // Leaving here also releases the lock; nothing is recorded for the
                            // rejected module.
                            if (!AcceptNewModules) return;
                            module = new HmModule { Slot = _system.NextSlot++, Id = con.ModuleId, Model = info.Name, Ip = ip };
                            module.Normalize();
                            _system.Modules.Add(module);
                            EnsureState(module);
                            changed = true;
                            added = true;
                        }
                    }
                }
                // The stored IP follows every announcement, so a module that moves gets connected
                // at its new address.
                if (module.Ip != ip) { module.Ip = ip; changed = true; }
            }

            if (added) RaiseActivity("new:" + info.Name + "-" + con.Last6);

            // endereço MAC do módulo, quando disponível
            if (string.IsNullOrEmpty(module.Mac))
            {
                var mac = _network.LookupMac(ip);
                if (!string.IsNullOrEmpty(mac))
                {
                    lock (_lock) module.Mac = mac;
                    changed = true;
                }
            }

            lock (_lock)
            {
                // The Zigbee evaluation may change Ready, ZbPending and Role, so changed is forced
                // true and SystemChanged fires for every accepted announcement.
                zigbeeCommand = ZigbeeOnConnection(module, con.Network);
                changed = true;
            }

            if (changed) RaiseSystem();

            // Ready or gave-up modules get the persistent link; a module still in its Zigbee step
            // has its link stopped (kept for reuse), so the one-shot connection below runs without
            // it.
            if (module.Ready || module.ZbGaveUp)
            {
                Connect(module.Slot, module.Ip);
                // Output states carried in the announcement seed the local levels before any reply
                // arrives on the link.
                ApplyAnnouncedOutputs(module.Slot, con.Outputs);
                // A module already online is queried and configured again for its model, after
                // OnlineDelay as on a connect.
                if (modelSet && IsOnline(module.Slot)) OnLinkChanged(module.Slot, true);
                if (replacedSlot != 0) RaiseActivity("replaced:" + module.Name);
            }
            else
            {
                // Zigbee ainda pendente: o comando vai por conexão avulsa
                Disconnect(module.Slot, false);
            }

            // The one-shot is awaited, so the announcement queue waits for it, including both
            // one-shot delays, before handling the next datagram.
            if (zigbeeCommand != null)
            {
                RaiseActivity("zigbee:" + module.Name);
                await SendOneShotAsync(module.Ip, zigbeeCommand).ConfigureAwait(false);
            }
        }

        /// <summary>Conexão avulsa: conecta, manda o comando e fecha, sem manter
        /// o módulo ocupado.</summary>
        private async Task SendOneShotAsync(string ip, string command)
        {
            if (!CommandsAllowed())
            {
                Log("Comando Zigbee não enviado (licença): " + command);
                return;
            }
            try
            {
                // The 30-second token bounds the connect and the write; the 5-second value is
                // passed to ConnectAsync as the connect timeout. The two Task.Delay waits do not
                // use the token.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                using (var stream = await _network.ConnectAsync(ip, TcpPort, TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(false))
                {
                    await Task.Delay(OneShotSendDelay).ConfigureAwait(false);
                    // The command is framed first, then converted to bytes, and written in a
                    // single call.
                    var bytes = HmProtocol.ToBytes(HmProtocol.Frame(command));
                    await stream.WriteAsync(bytes, 0, bytes.Length, cts.Token).ConfigureAwait(false);
                    await stream.FlushAsync(cts.Token).ConfigureAwait(false);
                    Log("Enviado para " + ip + ": #" + command);
                    // The stream stays open for OneShotCloseDelay after the flush and is closed by
                    // the using block.
                    await Task.Delay(OneShotCloseDelay).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { Log("Falha ao enviar '" + command + "' para " + ip + ": " + ex.Message); }
        }

        private void ApplyAnnouncedOutputs(int slot, string outputs)
        {
            // The count comes from the module's model, and an unknown model gives 0, so no
            // characters are applied.
            int count = InfoOf(slot)?.Outputs ?? 0;
            if (string.IsNullOrEmpty(outputs)) return;
            // One character per output: 'N' sets 0, and 'Y' keeps a known level above 0 or else
            // sets 100. Other characters and positions past the model's outputs are skipped. For
            // "YNx" with output 1 at 40, output 1 stays 40, output 2 becomes 0 and output 3 is
            // untouched.
            for (int i = 0; i < outputs.Length && i < count; i++)
            {
                char c = outputs[i];
                if (c != 'Y' && c != 'N') continue;
                int keep = Level(slot, i + 1);
                int value = c == 'N' ? 0 : (keep > 0 ? keep : 100);
                SetLevelState(slot, i + 1, value);
            }
        }

        // --------------------------------------------------------------- enlaces

        private void Connect(int slot, string ip)
        {
            // A module without an IP never gets a link.
            if (string.IsNullOrEmpty(ip)) return;
            HmLink link;
            lock (_lock)
            {
                if (_disposed) return;
                var rec = _system.BySlot(slot);
                if (rec == null) return;
                // The link is built once per slot and reused after Disconnect without forget; only
                // its Name is refreshed on later calls.
                if (!_links.TryGetValue(slot, out link))
                {
                    link = new HmLink(_network, rec.Name, _log)
                    {
                        Port = TcpPort,
                        CommandDelay = CommandDelay,
                        KeepAlive = KeepAlive,
                        RetryMin = RetryMin,
                        CommandsAllowed = () => CommandsAllowed(),
                        KeepAliveCommand = rec.Info?.StatusCommand ?? HmProtocol.Status(),
                        SilenceWatchdog = !(rec.Info?.IsRf ?? false)
                    };
                    // The handlers capture the slot number, so a link keeps reporting for the slot
                    // it was created for.
                    link.ConnectionChanged += c => OnLinkChanged(slot, c);
                    link.LineReceived += l => OnLine(slot, l);
                    _links[slot] = link;
                }
                link.Name = rec.Name;
            }
            // Start is called outside the lock, on a new or on an existing link.
            link.Start(ip);
        }

        /// <summary>
        /// With forget the link is disposed and the slot's state and input cache are dropped;
        /// without it the link is only stopped and stays for Connect to reuse. The online timer is
        /// cancelled in both cases.
        /// </summary>
        private void Disconnect(int slot, bool forget)
        {
            HmLink link;
            lock (_lock)
            {
                if (!_links.TryGetValue(slot, out link)) link = null;
                if (forget)
                {
                    _links.Remove(slot);
                    _states.Remove(slot);
                    _inputStates.Remove(slot);
                }
                CancelOnlineTimer(slot);
            }
            if (link == null) return;
            if (forget) link.Dispose(); else link.Stop();
        }

        private void OnLinkChanged(int slot, bool connected)
        {
            lock (_lock)
            {
                // The state is marked online or offline immediately, but the queries wait for the
                // timer below.
                if (_states.TryGetValue(slot, out var st)) st.Online = connected;
                CancelOnlineTimer(slot);
                if (connected)
                {
                    var cts = new CancellationTokenSource();
                    _onlineTimers[slot] = cts;
                    // ContinueWith also runs when the delay is cancelled, which is why IsCanceled
                    // is checked before OnModuleOnline.
                    Task.Delay(OnlineDelay, cts.Token).ContinueWith(t =>
                    {
                        if (!t.IsCanceled) OnModuleOnline(slot);
                    }, TaskScheduler.Default);
                }
            }
            RaiseModuleState(slot);
        }

        private void CancelOnlineTimer(int slot)
        {
            if (_onlineTimers.TryGetValue(slot, out var cts))
            {
                cts.Cancel();
                _onlineTimers.Remove(slot);
            }
        }

        /// <summary>
        /// Reads a clone and sends status and version to every module. RF models stop there; others
        /// get one query per output and, if IoConfigured is false, the full configuration write.
        /// </summary>
        private void OnModuleOnline(int slot)
        {
            HmModule rec;
            lock (_lock) rec = _system.BySlot(slot)?.Clone();
            if (rec == null) return;
            var info = rec.Info;
            Send(slot, info?.StatusCommand ?? HmProtocol.Status());
            Send(slot, HmProtocol.Version());
            if (info == null || info.IsRf) return;
            for (int o = 1; o <= info.Outputs; o++)
                Send(slot, HmProtocol.OutputQuery(o));
            if (!rec.IoConfigured)
                WriteConfiguration(slot);
        }

        private void WriteConfiguration(int slot)
        {
            HmModule rec;
            lock (_lock) rec = _system.BySlot(slot)?.Clone();
            var info = rec?.Info;
            // RF models, unknown models and refused commands leave IoConfigured unchanged, so the
            // write is tried again on the next online event.
            if (info == null || info.IsRf || !CommandsAllowed()) return;
            // Only the result of this first send decides whether IoConfigured is set; the results
            // of the sends after it are ignored.
            bool gravado = Send(slot, HmProtocol.InputsConfig(rec.Inputs));
            Send(slot, HmProtocol.AnalogConfig(rec.Analog));
            for (int o = 1; o <= info.Outputs; o++)
                Send(slot, HmProtocol.OutputInit(o, rec.OutputInit[o - 1]));
            // The default I/O memory is written again on each configuration write while DefaultIo
            // is set.
            if (rec.DefaultIo && info.Outputs > 0)
                WriteMemory(slot, HmProtocol.DefaultIoMemory(HmProtocol.MemoryBlocks));
            if (!gravado) return;
            Log(rec.Name + ": entradas, entrada analógica e estado inicial das saídas gravados no módulo");
            // The assignment lambda evaluates to true, so UpdateModule raises SystemChanged.
            UpdateModule(slot, m => m.IoConfigured = true);
        }

        private bool Send(int slot, string command)
        {
            HmLink link;
            lock (_lock) _links.TryGetValue(slot, out link);
            // False when the slot has no link or when the link's own Send returns false.
            return link != null && link.Send(command);
        }

        // -------------------------------------------------------------- recepção

        private void OnLine(int slot, string line)
        {
            // Learned-RF lines are tested before the general parse and never reach the message
            // switch.
            if (HmRf.TryParseLearned(line, out var code))
            {
                OnRfLearned(slot, code);
                return;
            }
            var msg = HmProtocol.Parse(line);
            if (msg == null) return;
            // Error replies are only logged and change no state.
            if (msg.IsError)
            {
                Log("Módulo " + slot + ": " + HmProtocol.Printable(line));
                return;
            }
            // VER, STT, PCT, BTN and BTS update state; Zigbee messages are logged, and ACK or
            // unknown ids are dropped.
            switch (msg.Id)
            {
                case "VER": OnVersion(slot, msg.Data); break;
                case "STT": OnStatus(slot, HmProtocol.ParseStatus(msg.Data)); break;
                case "PCT":
                    if (HmProtocol.TryParseLevel(msg.Data, out var output, out var level)) SetLevelState(slot, output, level);
                    break;
                case "BTN":
                    // BTN passes force, so every press reaches InputChanged even when the value
                    // repeats; BTS reports go through without force.
                    if (HmProtocol.TryParseInput(msg.Data, out var button, out var state)) OnInput(slot, button, state, true);
                    break;
                case "BTS": OnInputStates(slot, msg.Data); break;
                case "ZB":
                case "YL":
                    Log("Módulo " + slot + ": mensagem Zigbee ignorada nesta versão: " + HmProtocol.Printable(line));
                    break;
                case "ACK":
                default: break;
            }
        }

        private void OnVersion(int slot, string data)
        {
            // The model is corrected only for manual modules or modules with no model, using an
            // exact ordinal comparison. On a correction the state is resized, the model event
            // fires, and the online sequence reruns for the new model.
            if (!HmProtocol.TryParseVersion(data, out var model, out var fw)) return;
            bool modelCorrected = false;
            lock (_lock)
            {
                if (_states.TryGetValue(slot, out var st)) st.Firmware = fw;
                var rec = _system.BySlot(slot);
                var info = HmModelInfo.Find(model);
                if (rec != null && info != null && !string.Equals(rec.Model, info.Name, StringComparison.Ordinal))
                {
                    // módulos adicionados pelo IP chegam sem modelo: o VER traz a verdade
                    if (rec.Manual || string.IsNullOrEmpty(rec.Model))
                    {
                        rec.Model = info.Name;
                        rec.Normalize();
                        EnsureState(rec);
                        modelCorrected = true;
                    }
                }
            }
            if (modelCorrected)
            {
                RaiseSystem();
                // The online sequence runs at once, without OnlineDelay, because the link is
                // already up when the version reply arrives.
                OnModuleOnline(slot);
            }
            RaiseModuleState(slot);
        }

        private void OnStatus(int slot, HmStatus status)
        {
            lock (_lock)
            {
                if (!_states.TryGetValue(slot, out var st)) return;
                // A status reply marks the module online even if no link change was reported.
                st.Online = true;
                st.AnalogCode = status.AnalogCode;
                // Analog code 'X' clears the value instead of storing the number that came with
                // it.
                st.AnalogValue = status.AnalogCode == 'X' ? (int?)null : status.AnalogValue;
                st.Fuse1Ok = status.Fuse1Ok;
                st.Fuse2Ok = status.Fuse2Ok;
                // The memory warning is logged only on a change from OK to failed, not on every
                // status reply that reports the failure.
                if (st.MemoryOk && !status.MemoryOk)
                    Log("Módulo " + slot + ": erro na leitura da memória do módulo, verifique o módulo");
                st.MemoryOk = status.MemoryOk;
            }
            RaiseModuleState(slot);
        }

        private void OnInput(int slot, int input, int value, bool force)
        {
            InputType type;
            lock (_lock)
            {
                var rec = _system.BySlot(slot);
                // Out-of-range inputs and disabled inputs are ignored before any state is touched.
                if (rec == null || input < 1 || input > rec.Inputs.Count) return;
                type = rec.Inputs[input - 1];
                if (type == InputType.Desabilitado) return;
                // The cache is rebuilt with -1 for every input when the input count changed, so
                // each first report after that counts as a change.
                if (!_inputStates.TryGetValue(slot, out var states) || states.Length != rec.Inputs.Count)
                {
                    states = Enumerable.Repeat(-1, rec.Inputs.Count).ToArray();
                    _inputStates[slot] = states;
                }
                if (!force && states[input - 1] == value) return;
                states[input - 1] = value;
            }
            InputChanged?.Invoke(slot, input, type, value);
        }

        private void OnInputStates(int slot, string data)
        {
            List<InputType> types;
            lock (_lock)
            {
                var rec = _system.BySlot(slot);
                types = rec == null ? null : rec.Inputs.ToList();
            }
            if (types == null) return;
            // One character per input, read only while both the input list and the data last. Only
            // Sensor inputs are taken from this report, and only for '0' or '1'.
            for (int i = 0; i < types.Count && i < data.Length; i++)
            {
                if (types[i] != InputType.Sensor) continue;   // pulsos só pelo BTN
                char c = data[i];
                if (c == '0' || c == '1')
                    OnInput(slot, i + 1, c - '0', false);
            }
        }

        private void SetLevelState(int slot, int output, int level)
        {
            // Levels are clamped first, so 130 becomes 100 and -5 becomes 0; an unknown slot or
            // output, or an unchanged level, raises nothing.
            level = Math.Max(0, Math.Min(100, level));
            lock (_lock)
            {
                if (!_states.TryGetValue(slot, out var st)) return;
                if (output < 1 || output > st.Levels.Length) return;
                if (st.Levels[output - 1] == level) return;
                st.Levels[output - 1] = level;
            }
            OutputChanged?.Invoke(slot, output, level);
        }

        // ----------------------------------------------------------------- saídas

        public bool SetLevel(int slot, int output, int level, RampRate? ramp = null) =>
            InfoOf(slot) is HmModelInfo info && output >= 1 && output <= info.Outputs &&
            Send(slot, HmProtocol.OutputLevel(info, output, level, ramp ?? DimmerRamp));

        /// <summary>
        /// Dimmable models are switched through SetLevel to 100 (0 for TurnOff) with the default
        /// ramp; others get the plain on or off command.
        /// </summary>
        public bool TurnOn(int slot, int output) =>
            InfoOf(slot) is HmModelInfo info && output >= 1 && output <= info.Outputs &&
            (info.Dimmable ? SetLevel(slot, output, 100) : Send(slot, HmProtocol.OutputOn(info, output)));

        public bool TurnOff(int slot, int output) =>
            InfoOf(slot) is HmModelInfo info && output >= 1 && output <= info.Outputs &&
            (info.Dimmable ? SetLevel(slot, output, 0) : Send(slot, HmProtocol.OutputOff(info, output)));

        /// <summary>
        /// The toggle command is sent for any model, dimmable or not.
        /// </summary>
        public bool Toggle(int slot, int output) =>
            InfoOf(slot) is HmModelInfo info && output >= 1 && output <= info.Outputs && Send(slot, HmProtocol.OutputToggle(info, output));

        public bool StopRamp(int slot, int output)
        {
            var info = InfoOf(slot);
            // Stopping a ramp applies only to dimmable models.
            return info != null && info.Dimmable && output >= 1 && output <= info.Outputs && Send(slot, HmProtocol.OutputStopRamp(output));
        }

        public bool Pulse(int slot, int output, int milliseconds)
        {
            var info = InfoOf(slot);
            // The pulse length goes to the protocol builder without a range check here.
            return info != null && output >= 1 && output <= info.Outputs && Send(slot, HmProtocol.OutputPulse(info, output, milliseconds));
        }

        // ------------------------------------------- entradas, saída analógica

        public void SetInputType(int slot, int input, InputType type)
        {
            // The lambda returns false for an out-of-range input or an unchanged type, and then
            // nothing is cleared or sent.
            if (!UpdateModule(slot, m =>
            {
                if (input < 1 || input > m.Inputs.Count || m.Inputs[input - 1] == type) return false;
                m.Inputs[input - 1] = type;
                return true;
            })) return;
            // The cached value of that input is reset to -1 so the next BTS report for it raises
            // InputChanged again.
            lock (_lock)
                if (_inputStates.TryGetValue(slot, out var states) && input <= states.Length)
                    states[input - 1] = -1;
            var rec = Module(slot);
            // The whole input configuration is sent at once, whether or not the module is linked;
            // IoConfigured is not changed.
            if (rec != null) Send(slot, HmProtocol.InputsConfig(rec.Inputs));
        }

        public void SetAnalogType(int slot, AnalogType type)
        {
            if (!UpdateModule(slot, m =>
            {
                if (m.Analog == type) return false;
                m.Analog = type;
                return true;
            })) return;
            // The old reading is cleared, then the config and a status query are sent so a reading
            // of the new type replaces it.
            lock (_lock)
                if (_states.TryGetValue(slot, out var st))
                    st.AnalogValue = null;
            Send(slot, HmProtocol.AnalogConfig(type));
            Send(slot, HmProtocol.Status());
            RaiseModuleState(slot);
        }

        public void SetTemperatureOffset(int slot, int offset)
        {
            // Clamped to -10..10, so 15 is stored as 10; it is only stored in the model and raises
            // ModuleStateChanged, with nothing sent to the module.
            offset = Math.Max(-10, Math.Min(10, offset));
            if (UpdateModule(slot, m =>
            {
                if (m.TemperatureOffset == offset) return false;
                m.TemperatureOffset = offset;
                return true;
            }))
                RaiseModuleState(slot);
        }

        public void SetOutputInit(int slot, int output, OutputInitState state)
        {
            // An out-of-range output or an unchanged state returns early; otherwise only that
            // output's init command is sent.
            if (!UpdateModule(slot, m =>
            {
                if (output < 1 || output > m.OutputInit.Count || m.OutputInit[output - 1] == state) return false;
                m.OutputInit[output - 1] = state;
                return true;
            })) return;
            Send(slot, HmProtocol.OutputInit(output, state));
        }

        // ---------------------------------------------------------------- memória

        public bool ApplyDefaultIo(int slot)
        {
            // Needs a model with outputs, a live connection and allowed commands; setting
            // DefaultIo makes later configuration writes repeat this memory write.
            if (InfoOf(slot) == null || InfoOf(slot).Outputs == 0 || !IsOnline(slot) || !CommandsAllowed()) return false;
            WriteMemory(slot, HmProtocol.DefaultIoMemory(HmProtocol.MemoryBlocks));
            UpdateModule(slot, m => m.DefaultIo = true);
            return true;
        }

        public bool ClearMemory(int slot)
        {
            // RF models are refused. The empty memory is written, and DefaultIo is cleared so
            // later configuration writes no longer rewrite the default memory.
            if (InfoOf(slot) == null || InfoOf(slot).IsRf || !IsOnline(slot) || !CommandsAllowed()) return false;
            WriteMemory(slot, HmProtocol.EmptyMemory());
            UpdateModule(slot, m => { m.DefaultIo = false; return true; });
            return true;
        }

        /// <summary>
        /// Blocks are sent in list order with their index; the send results are ignored and are not
        /// reported to the caller.
        /// </summary>
        private void WriteMemory(int slot, List<string> blocks)
        {
            Log("Gravando " + blocks.Count + " bloco(s) na memória do módulo " + slot);
            for (int i = 0; i < blocks.Count; i++)
                Send(slot, HmProtocol.SaveToModule(i, blocks[i]));
        }

        // ---------------------------------------------------------- reconfiguração

        /// <summary>Marca a configuração como não gravada e, com o módulo conectado,
        /// grava de novo entradas, entrada analógica e estado inicial das saídas.</summary>
        public void ResendConfiguration(int slot)
        {
            // The flag is cleared first, so a module that is offline now gets the write from
            // OnModuleOnline when it next connects.
            UpdateModule(slot, m => { m.IoConfigured = false; return true; });
            if (IsOnline(slot)) WriteConfiguration(slot);
        }

        /// <summary>
        /// Calling it again for the slot already pending cancels the replacement and reconnects the
        /// module; otherwise that slot becomes the pending one and its link is stopped. Manual
        /// modules without an Id cannot be replaced.
        /// </summary>
        public bool BeginReplace(int slot, out string error)
        {
            error = null;
            var rec = Module(slot);
            if (rec == null) { error = "unknown"; return false; }
            if (rec.Manual && string.IsNullOrEmpty(rec.Id)) { error = "manual"; return false; }
            lock (_lock)
            {
                if (_replacingSlot == slot)
                {
                    _replacingSlot = null;
                    error = "cancelled";
                }
                else
                    _replacingSlot = slot;
            }
            if (error == null)
            {
                Disconnect(slot, false);
                Log("Aguardando o novo módulo para substituir " + rec.Name);
            }
            else Connect(slot, rec.Ip);
            RaiseModuleState(slot);
            return error == null;
        }

        public bool Reboot(int slot)
        {
            var rec = Module(slot);
            IHmUdpChannel udp;
            lock (_lock) udp = _udp;
            // Needs the module's Id and an open UDP channel, because the reboot request is
            // broadcast rather than sent over the link.
            if (rec == null || string.IsNullOrEmpty(rec.Id) || udp == null || !CommandsAllowed()) return false;
            try
            {
                udp.Broadcast(HmProtocol.Reboot(rec.Id));
                Log("Reiniciando o módulo " + rec.Name);
                return true;
            }
            catch (Exception ex) { Log("Falha ao reiniciar " + rec.Name + ": " + ex.Message); return false; }
        }

        /// <summary>
        /// Clears any network whose coordinator is this module, then drops the record, its throttle
        /// entry, its manual IP and a pending replacement of it. It then releases the link and, on
        /// request, sends a one-shot Zigbee reset. It fails only for an unknown slot.
        /// </summary>
        public bool Remove(int slot, bool releaseZigbee, out string error)
        {
            error = null;
            HmModule rec;
            lock (_lock)
            {
                rec = _system.BySlot(slot);
                if (rec == null) { error = "unknown"; return false; }
                foreach (var n in _system.Networks.Values)
                    if (!string.IsNullOrEmpty(rec.Id) && string.Equals(n.Coordinator, rec.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        n.Coordinator = string.Empty;
                        Log("Rede Zigbee sem coordenador depois de excluir " + rec.Name);
                    }
                _system.Modules.Remove(rec);
                _zbLast.Remove(slot);
                if (rec.Manual) _manualIps.Remove(rec.Ip);
                if (_replacingSlot == slot) _replacingSlot = null;
            }
            // solta o socket antes de sair da rede Zigbee pela conexão avulsa
            Disconnect(slot, true);
            if (releaseZigbee && !string.IsNullOrEmpty(rec.Ip))
                _ = SendOneShotAsync(rec.Ip, HmProtocol.ResetZigbee());
            Log("Módulo excluído: " + rec.Name);
            RaiseSystem();
            return true;
        }

        // ----------------------------------------------------- contato seco como cortina

        /// <summary>Liga (ou desliga) um par de saídas do módulo como cortina.</summary>
        public bool SetRelayBlind(int slot, int pair, bool enabled)
        {
            // Pair p uses outputs 2p-1 and 2p, so a five-output model accepts pairs 1 and 2 only;
            // enabling an existing pair or disabling a missing one changes nothing.
            return UpdateModule(slot, m =>
            {
                var info = m.Info;
                if (info == null || info.IsRf || pair < 1 || pair > info.Outputs / 2) return false;
                var current = m.RelayBlind(pair);
                if (enabled == (current != null)) return false;
                if (enabled)
                    m.RelayBlinds.Add(new HmRelayBlind { Pair = pair });
                else
                    m.RelayBlinds.Remove(current);
                // The list is kept sorted by pair after every change.
                m.RelayBlinds.Sort((x, y) => x.Pair.CompareTo(y.Pair));
                Log(m.Name + ": saídas " + (pair * 2 - 1) + "-" + (pair * 2) + (enabled ? " passam a ser cortina" : " voltam a ser luzes"));
                return true;
            });
        }

        public bool SetRelayBlindTravel(int slot, int pair, int seconds)
        {
            return UpdateModule(slot, m =>
            {
                var blind = m.RelayBlind(pair);
                // The travel time is clamped to 5..300 seconds inside the update, so 2 is stored
                // as 5.
                seconds = Math.Max(5, Math.Min(300, seconds));
                if (blind == null || blind.TravelSeconds == seconds) return false;
                blind.TravelSeconds = seconds;
                return true;
            });
        }

        /// <summary>Abre, fecha ou para uma cortina de saídas.
        /// Retorna false se o módulo não é cortina ou a ação não se aplica.</summary>
        public bool RelayBlindCommand(int slot, int pair, RfAction action)
        {
            HmRelayBlind blind;
            lock (_lock) blind = _system.BySlot(slot)?.RelayBlind(pair);
            // Program is refused for output pairs; other actions are sent as a pair command with
            // the blind's open and close outputs.
            if (blind == null || action == RfAction.Program) return false;
            return Send(slot, HmProtocol.BlindPair(blind.OpenOutput, blind.CloseOutput, action));
        }

        // ------------------------------------------------------------------- RF

        public (int Slot, int Output, RfAction Action)? Learning { get { lock (_lock) return _learning; } }

        /// <summary>Código RF aprendido para uma cortina.</summary>
        public event Action<int, int, RfAction> RfLearned;

        public int AddBlind(int slot)
        {
            int number = 0;
            lock (_lock)
            {
                var rec = _system.BySlot(slot);
                // Only RF models accept blinds; 0 is returned otherwise, so 0 never names a
                // created blind.
                if (rec?.Info == null || !rec.Info.IsRf) return 0;
                var blind = new HmRfBlind { Number = rec.NextBlind++ };
                // The generator receives every blind of every module, not just this module's.
                HmRf.GenerateCode(blind, AllBlinds(), _random);
                rec.Blinds.Add(blind);
                number = blind.Number;
                Log(rec.Name + ": cortina RF " + number + " criada (" + blind.Describe(true) + ")");
            }
            RaiseSystem();
            return number;
        }

        /// <summary>
        /// Removes the blind from the model only; nothing is sent to the module.
        /// </summary>
        public bool RemoveBlind(int slot, int number) =>
            UpdateModule(slot, m =>
            {
                var rb = m.Blind(number);
                if (rb == null) return false;
                m.Blinds.Remove(rb);
                Log(m.Name + ": cortina RF " + number + " excluída");
                return true;
            });

        public bool SetBlindModel(int slot, int number, string model)
        {
            // An unknown model name fails before the module is looked up; a real change also
            // regenerates the blind's code for the new model.
            var info = HmRfModel.Find(model);
            if (info == null) return false;
            return UpdateModule(slot, m =>
            {
                var rb = m.Blind(number);
                if (rb == null || rb.Model == info.Name) return false;
                rb.Model = info.Name;
                HmRf.GenerateCode(rb, AllBlinds(), _random);
                return true;
            });
        }

        public bool NewBlindCode(int slot, int number) =>
            UpdateModule(slot, m =>
            {
                var rb = m.Blind(number);
                // Blinds of the learned kind keep the codes captured from their remote and are
                // refused here.
                if (rb == null || rb.Info.Kind == RfKind.Learned) return false;
                HmRf.GenerateCode(rb, AllBlinds(), _random);
                Log(m.Name + ": novo código para a cortina " + number + ": " + rb.Describe(true));
                return true;
            });

        public bool SetBlindTravel(int slot, int number, int seconds) =>
            UpdateModule(slot, m =>
            {
                var rb = m.Blind(number);
                // Clamped to 5..300 seconds, like the travel time of output-pair blinds.
                seconds = Math.Max(5, Math.Min(300, seconds));
                if (rb == null || rb.TravelSeconds == seconds) return false;
                rb.TravelSeconds = seconds;
                return true;
            });

        public HmRfBlind Blind(int slot, int number)
        {
            lock (_lock)
            {
                var rb = _system.BySlot(slot)?.Blind(number);
                // Returns an independent copy made by a JSON round trip, so callers cannot change
                // the stored blind.
                return rb == null ? null : HmRfBlind.FromJson(rb.ToJson());
            }
        }

        public bool BlindCommand(int slot, int number, RfAction action)
        {
            var rb = Blind(slot, number);
            if (rb == null || !CommandsAllowed()) return false;
            // Program is refused for learned blinds; a missing code for the action is logged and
            // the method returns false.
            if (action == RfAction.Program && rb.Info.Kind == RfKind.Learned) return false;
            var code = HmRf.Build(rb, action);
            if (code == null) { Log("Cortina RF " + slot + "/" + number + ": sem código para " + action); return false; }
            return Send(slot, code);
        }

        public bool LearnBlind(int slot, int number, RfAction action)
        {
            // Program cannot be learned, and the module must be online with commands allowed.
            if (Blind(slot, number) == null || action == RfAction.Program || !CommandsAllowed() || !IsOnline(slot)) return false;
            // The pending request is stored before the send so that a quick reply finds it; it is
            // cleared again if the send fails. Only one request can be pending in the whole
            // controller.
            lock (_lock) _learning = (slot, number, action);
            if (Send(slot, "learnrf"))
            {
                Log("Cortina RF " + slot + "/" + number + ": aguardando o código de " + action + " (aperte o botão do controle)");
                return true;
            }
            lock (_lock) _learning = null;
            return false;
        }

        private void OnRfLearned(int slot, string code)
        {
            (int Slot, int Number, RfAction Action)? pending;
            lock (_lock)
            {
                pending = _learning;
                // The request is consumed only when the code comes from the slot it was made for;
                // codes from other slots leave it pending.
                if (pending?.Slot == slot) _learning = null;
            }
            if (pending?.Slot != slot)
            {
                Log("Módulo " + slot + ": código RF recebido sem aprendizado pendente, ignorado");
                return;
            }
            (_, int n, RfAction a) = pending.Value;
            if (UpdateModule(slot, m =>
            {
                var rb = m.Blind(n);
                if (rb == null) return false;
                // Open and Close fill their own codes; any other action is stored as the stop
                // code.
                if (a == RfAction.Open) rb.OpenCode = code;
                else if (a == RfAction.Close) rb.CloseCode = code;
                else rb.StopCode = code;
                return true;
            }))
            {
                Log("Cortina RF " + slot + "/" + n + ": código de " + a + " aprendido");
                RfLearned?.Invoke(slot, n, a);
            }
        }

        /// <summary>
        /// Materialised into a list; callers invoke it while holding the lock, some from inside an
        /// UpdateModule change.
        /// </summary>
        private IEnumerable<HmRfBlind> AllBlinds() =>
            _system.Modules.SelectMany(m => m.Blinds).ToList();

        // ------------------------------------------------------------------ leitura

        public HmModule Module(int slot) { lock (_lock) return _system.BySlot(slot)?.Clone(); }

        /// <summary>
        /// Returns the model info of the live record, or null for an unknown slot or an unknown
        /// model.
        /// </summary>
        private HmModelInfo InfoOf(int slot) { lock (_lock) return _system.BySlot(slot)?.Info; }

        /// <summary>
        /// The change runs under the lock and reports through its return value whether it changed
        /// anything. Only when it returns true is a snapshot sent through SystemChanged, after the
        /// lock is released.
        /// </summary>
        private bool UpdateModule(int slot, Func<HmModule, bool> change)
        {
            lock (_lock)
            {
                var rec = _system.BySlot(slot);
                if (rec == null || !change(rec)) return false;
            }
            RaiseSystem();
            return true;
        }

        /// <summary>
        /// Expects the lock to be held, as all callers do; an existing state is resized to the
        /// model's output count and is not replaced.
        /// </summary>
        private void EnsureState(HmModule m)
        {
            int count = m.Info?.Outputs ?? 0;
            if (_states.TryGetValue(m.Slot, out var st)) st.Resize(count);
            else _states[m.Slot] = new HmModuleState(count);
        }

        private void RaiseSystem()
        {
            HmSystem snapshot;
            // The clone is made under the lock and the event runs outside it, so handlers may call
            // back into the controller.
            lock (_lock) snapshot = _system.Clone();
            SystemChanged?.Invoke(snapshot);
        }

        private void RaiseModuleState(int slot) => ModuleStateChanged?.Invoke(slot);
        private void RaiseActivity(string text) => Activity?.Invoke(text);
        private void Log(string message) => _log?.Invoke(message);

        public void Dispose()
        {
            List<HmLink> links;
            IHmUdpChannel udp;
            lock (_lock)
            {
                // A second call returns at once. Links, the UDP channel and the online timers are
                // collected under the lock and disposed after it is released.
                if (_disposed) return;
                _disposed = true;
                links = _links.Values.ToList();
                _links.Clear();
                udp = _udp;
                _udp = null;
                foreach (var c in _onlineTimers.Values) c.Cancel();
                _onlineTimers.Clear();
            }
            foreach (var link in links) link.Dispose();
            udp?.Dispose();
        }

        // ========================================================== Zigbee (rede lógica)

        public Func<string> NewNetId { get; set; }

        /// <summary>
        /// Last Zigbee command and its time per slot, used by AllowZigbeeCommand to hold back
        /// repeats of automatic commands.
        /// </summary>
        private readonly Dictionary<int, (string Command, DateTime At)> _zbLast = new Dictionary<int, (string, DateTime)>();
        /// <summary>
        /// Slots whose network mismatch has already been logged; an entry is removed when the
        /// module confirms or is reassigned.
        /// </summary>
        private readonly HashSet<int> _zbMismatchLogged = new HashSet<int>();
        /// <summary>
        /// Source for network numbers when NewNetId is unset or returns null.
        /// </summary>
        private readonly Random _netIdRandom = new Random();

        /// <summary>
        /// Network key given to modules first seen with no matching network; a value that is not a
        /// valid key leaves them outside Zigbee.
        /// </summary>
        public string DefaultZigbeeNetwork { get; set; } = "A";
        /// <summary>
        /// Minimum time before the same automatic command is sent again to the same slot.
        /// </summary>
        public TimeSpan ZigbeeRetry { get; set; } = TimeSpan.FromSeconds(120);
        /// <summary>Intervalo antes de os membros entrarem de novo na rede.</summary>
        public TimeSpan RejoinDelay { get; set; } = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Pause between consecutive members in RejoinMembers.
        /// </summary>
        public TimeSpan RejoinStep { get; set; } = TimeSpan.FromSeconds(20);

        /// <summary>Linha de uma rede Zigbee: "Não usada", ou o número, o
        /// coordenador e quantos módulos participam.</summary>
        public string NetworkText(string key, bool pt)
        {
            // Members are counted by exact key match. For a numbered network with a ready
            // coordinator and three members, one of them pending, the English text reads "Number
            // <id> - coordinator <name> - 3 modules (1 being set up)".
            lock (_lock)
            {
                var net = _system.Net(key);
                if (net == null) return string.Empty;
                var members = _system.Modules.Where(m => m.Network == key).ToList();
                if (string.IsNullOrEmpty(net.NetId) && members.Count == 0)
                    return pt ? "Não usada" : "Not used";
                string text = (pt ? "Número " : "Number ") + (string.IsNullOrEmpty(net.NetId) ? "-" : net.NetId) + " - ";
                var coord = _system.ById(net.Coordinator);
                if (coord != null)
                {
                    text += (pt ? "coordenador " : "coordinator ") + coord.Name;
                    if (!coord.Ready || coord.ZbPending) text += pt ? " (rede ainda não criada)" : " (network not created yet)";
                }
                else text += pt ? "SEM COORDENADOR" : "NO COORDINATOR";
                text += " - " + members.Count.ToString(CultureInfo.InvariantCulture) +
                    (pt ? (members.Count == 1 ? " módulo" : " módulos") : (members.Count == 1 ? " module" : " modules"));
                var pending = members.Count(m => !m.Ready || m.ZbPending);
                if (pending > 0) text += " (" + pending.ToString(CultureInfo.InvariantCulture) + (pt ? " configurando)" : " being set up)");
                return text;
            }
        }

        /// <summary>Página de detalhe: a função do módulo e a rede, ou "configurando"
        /// quando ainda não foi confirmada.</summary>
        public string ModuleZigbeeText(int slot, bool pt)
        {
            // Checked in order: no Id, no valid network, gave up, still pending or not ready, and
            // finally the settled role with the network name.
            lock (_lock)
            {
                var rec = _system.BySlot(slot);
                if (rec == null) return string.Empty;
                if (string.IsNullOrEmpty(rec.Id)) return pt ? "adicionado pelo IP" : "added by IP";
                if (!HmZigbee.IsKey(rec.Network)) return pt ? "fora da rede Zigbee" : "no Zigbee network";
                string text = HmZigbee.NetworkName(rec.Network, pt);
                string netId = _system.Net(rec.Network)?.NetId;
                if (!string.IsNullOrEmpty(netId)) text += " (" + netId + ")";
                if (rec.ZbGaveUp) return (pt ? "não confirmou a " : "did not confirm ") + text;
                if (rec.ZbPending || !rec.Ready)
                    return (pt ? "configurando: " : "setting up: ") + HmZigbee.RoleName(rec.Role, pt).ToLowerInvariant() + (pt ? " da " : " of ") + text;
                return HmZigbee.RoleName(rec.Role, pt) + (pt ? " da " : " of ") + text;
            }
        }

        /// <summary>Avaliação a cada CON: encaixa o módulo numa rede Zigbee e devolve o
        /// comando de criar ou entrar na rede, ou null quando não há o que enviar.</summary>
        private string ZigbeeOnConnection(HmModule rec, string zb)
        {
            // On first placement the module joins the network whose number it announced. The role
            // is COORD when that network already lists it as coordinator, and the applied fields
            // are set as if already confirmed.
            if (string.IsNullOrEmpty(rec.Network))
            {
                // primeira vez na conta: encaixa pelo número já aplicado no módulo
                var found = FindNetwork(zb);
                if (found != null)
                {
                    rec.Network = found;
                    rec.Role = SameId(_system.Net(found).Coordinator, rec.Id) ? "COORD" : "MEMBER";
                    rec.AppliedNetId = zb;
                    rec.AppliedRole = rec.Role;
                }
                else if (HmZigbee.IsKey(DefaultZigbeeNetwork))
                    rec.Network = DefaultZigbeeNetwork;
            }
            // Outside any valid network the module counts as ready at once and no command is
            // produced.
            if (!HmZigbee.IsKey(rec.Network))
            {
                rec.Ready = true;
                rec.ZbPending = false;
                return null;
            }

            string key = rec.Network;
            var net = _system.Net(key);
            // May give the network a new number now, which is logged.
            string netId = EnsureNetId(key);

            // o coordenador da rede é este módulo (gesto ou primeira entrada na rede);
            // se a rede já tem outro coordenador, este é membro
            if (string.IsNullOrEmpty(net.Coordinator) || SameId(net.Coordinator, rec.Id))
            {
                // With no coordinator the module always becomes coordinator. When it is already
                // the coordinator, only a module explicitly marked MEMBER keeps that role; with
                // role COORD or an empty role it is set to COORD again.
                if (rec.Role != "MEMBER" || string.IsNullOrEmpty(net.Coordinator))
                {
                    rec.Role = "COORD";
                    net.Coordinator = rec.Id;
                }
            }
            else if (rec.Role == "COORD")
                rec.Role = "MEMBER";

            // A module that is neither coordinator nor already marked gets the MEMBER role.
            if (string.IsNullOrEmpty(rec.Role)) rec.Role = "MEMBER";

            // compara com o que o módulo acabou de anunciar
            bool mightBeApplied = !string.IsNullOrEmpty(rec.AppliedNetId);
            // Confirmed when the announced number equals the account number and either nothing was
            // applied yet, the applied role matches, or a command is pending. With number X
            // announced and expected, applied role COORD, role MEMBER and nothing pending, this
            // fails, the mismatch branch is skipped too, and a join is sent.
            bool confirmed = zb == netId && (!mightBeApplied || rec.AppliedRole == rec.Role || rec.ZbPending);
            string name = rec.Name;
            if (confirmed)
            {
                rec.AppliedNetId = netId;
                rec.AppliedRole = rec.Role;
                rec.ZbPending = false;
                rec.ZbTries = 0;
                rec.ZbGaveUp = false;
                rec.Ready = true;
                _zbMismatchLogged.Remove(rec.Slot);
                // A coordinator that confirms with rejoin requested triggers the delayed member
                // rejoin; the flag is cleared even when the module is not the coordinator.
                if (rec.RejoinOnReady)
                {
                    rec.RejoinOnReady = false;
                    if (rec.IsCoordinator)
                    {
                        // os membros entram de novo depois que o coordenador confirmou
                        Log(name + " confirmou a " + HmZigbee.NetworkName(key, true) + ": os membros entram de novo em " + RejoinDelay.TotalSeconds + " s");
                        _ = DelayedRejoinAsync(key);
                    }
                }
                return null;
            }

            // já aplicado com o número da conta, mas o anúncio diverge: registra uma
            // vez por módulo e não reconfigura
            if (mightBeApplied && rec.AppliedNetId == netId && rec.AppliedRole == rec.Role && !rec.ZbPending)
            {
                rec.Ready = true;
                if (_zbMismatchLogged.Add(rec.Slot))
                    Log(name + " anunciou a rede " + zb + " mas está configurado na " + HmZigbee.NetworkName(key, true) + " (" + netId + "); não foi reconfigurado");
                return null;
            }

            // módulo Zigbee desconfigurado: reconfigura, com limite de tentativas
            rec.Ready = false;
            // After the limit the module is marked gave-up and connects without Zigbee; the log
            // and activity fire only on the first such evaluation.
            if (rec.ZbTries >= ZigbeeMaxTries)
            {
                if (!rec.ZbGaveUp)
                {
                    rec.ZbGaveUp = true;
                    Log(name + " não confirmou a " + HmZigbee.NetworkName(key, true) + " depois de " + ZigbeeMaxTries + " tentativas; conectando sem Zigbee");
                    RaiseActivity("zbgaveup:" + name);
                }
                return null;
            }
            string command = rec.IsCoordinator ? HmProtocol.CreateZigbee(netId) : HmProtocol.JoinZigbee(netId);
            // A throttled command returns null without counting an attempt, so repeated
            // announcements inside ZigbeeRetry do not use up tries.
            if (!AllowZigbeeCommand(rec.Slot, command, explicitRequest: false)) return null;
            rec.ZbTries++;
            rec.ZbPending = true;
            Log(name + (rec.IsCoordinator ? " criando a " : " entrando na ") + HmZigbee.NetworkName(key, true) + " (" + netId + ")");
            return command;
        }

        /// <summary>Módulo novo no lugar de um que saiu: herda a função na rede. Se era
        /// o coordenador, os membros entram de novo quando ele confirmar a rede.</summary>
        private void InheritFromReplaced(HmModule rec, string newId)
        {
            // Applied state and the throttle entry are reset so the new hardware is configured
            // from scratch. The record still holds the old Id, which is compared with the
            // network's coordinator below.
            rec.AppliedNetId = string.Empty;
            rec.AppliedRole = string.Empty;
            rec.ZbPending = false;
            rec.ZbTries = 0;
            rec.ZbGaveUp = false;
            _zbLast.Remove(rec.Slot);
            var net = _system.Net(rec.Network);
            if (net == null) return;
            if (SameId(net.Coordinator, rec.Id) || rec.IsCoordinator)
            {
                rec.Role = "COORD";
                net.Coordinator = newId;
                // Members are asked to rejoin only when another module shares the network.
                rec.RejoinOnReady = _system.Modules.Any(m => m.Slot != rec.Slot && m.Network == rec.Network);
            }
            else rec.Role = "MEMBER";
        }

        /// <summary>Grava no módulo a rede e a função escolhidas pelo usuário, ou o
        /// retira da rede Zigbee.</summary>
        public bool SetModuleZigbee(int slot, string network, string role, out string error)
        {
            error = null;
            string command;
            string host;
            lock (_lock)
            {
                var rec = _system.BySlot(slot);
                if (rec == null) { error = "unknown"; return false; }
                if (string.IsNullOrEmpty(rec.Id)) { error = "manual"; return false; }
                string previousNetwork = rec.Network;
                string previousRole = rec.Role;
                // A null network keeps the current valid one, otherwise "NONE"; a null role
                // becomes COORD when moving to a valid network without a coordinator, else keeps
                // the previous role or defaults to MEMBER. Any unknown network becomes "NONE" and
                // any role other than COORD becomes MEMBER.
                network = network ?? (HmZigbee.IsKey(previousNetwork) ? previousNetwork : "NONE");
                if (role == null && network != previousNetwork && HmZigbee.IsKey(network) && string.IsNullOrEmpty(_system.Net(network).Coordinator))
                    role = "COORD";          // rede nova sem coordenador: o módulo vira coordenador
                role = role ?? (string.IsNullOrEmpty(previousRole) ? "MEMBER" : previousRole);
                if (!HmZigbee.IsKey(network)) network = "NONE";
                if (role != "COORD") role = "MEMBER";
                // An unchanged choice succeeds without sending anything and without the licence
                // check.
                if (network == "NONE" && previousNetwork == "NONE") return true;
                if (network == previousNetwork && role == previousRole) return true;
                if (!CommandsAllowed()) { error = "license"; return false; }

                var oldNet = _system.Net(previousNetwork);
                // The old network loses this module as coordinator when it leaves that network or
                // stops being coordinator there.
                if (oldNet != null && SameId(oldNet.Coordinator, rec.Id) && (network != previousNetwork || role != "COORD"))
                {
                    oldNet.Coordinator = string.Empty;
                    Log(HmZigbee.NetworkName(previousNetwork, true) + " ficou sem coordenador");
                }

                rec.Network = network;
                rec.Role = role;
                rec.AppliedNetId = string.Empty;
                rec.AppliedRole = string.Empty;
                rec.ZbTries = 0;
                rec.ZbGaveUp = false;
                rec.RejoinOnReady = false;
                _zbMismatchLogged.Remove(slot);

                if (network == "NONE")
                {
                    rec.Role = string.Empty;
                    command = HmProtocol.ResetZigbee();
                    Log(rec.Name + " retirado da rede Zigbee");
                }
                else
                {
                    string netId = EnsureNetId(network);
                    var newNet = _system.Net(network);
                    if (role == "COORD")
                    {
                        // The displaced coordinator becomes a member with its applied values
                        // cleared, so its next announcement produces a join command.
                        var other = _system.ById(newNet.Coordinator);
                        if (other != null && other.Slot != slot)
                        {
                            other.Role = "MEMBER";
                            other.AppliedNetId = string.Empty;
                            other.AppliedRole = string.Empty;
                            Log(rec.Name + " é o novo coordenador da " + HmZigbee.NetworkName(network, true) + ", no lugar de " + other.Name);
                        }
                        else Log(rec.Name + " é o coordenador da " + HmZigbee.NetworkName(network, true));
                        newNet.Coordinator = rec.Id;
                        command = HmProtocol.CreateZigbee(netId);
                        // quem já era membro precisa entrar de novo, agora na rede numerada
                        rec.RejoinOnReady = _system.Modules.Any(m => m.Slot != slot && m.Network == network);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(newNet.Coordinator))
                            Log(HmZigbee.NetworkName(network, true) + " ainda não tem coordenador: " + rec.Name + " entra quando houver um");
                        Log(rec.Name + " é membro da " + HmZigbee.NetworkName(network, true));
                        command = HmProtocol.JoinZigbee(netId);
                    }
                }

                // The module is marked pending. The throttle entry is recorded as an explicit
                // request, so automatic evaluations on the next announcements do not resend the
                // same command within ZigbeeRetry.
                rec.ZbPending = true;
                rec.Ready = false;
                _zbLast.Remove(slot);
                AllowZigbeeCommand(slot, command, explicitRequest: true);
                host = rec.Ip;
            }
            RaiseSystem();
            // The link is released and the command sent only after the lock is released and the
            // model event has been raised.
            SendZigbee(slot, host, command);
            return true;
        }

        /// <summary>Reconecta os membros de uma rede que já tem número e coordenador:
        /// um módulo por vez, com intervalo. Retorna quantos receberão o comando, -1 se
        /// a rede não tem número ou coordenador, -2 se a licença não deixa.</summary>
        public int RejoinMembers(string key)
        {
            HmZbNetwork net;
            List<int> slots;
            lock (_lock)
            {
                net = _system.Net(key);
                // Returns -1 for a network without a number or coordinator. Members are those with
                // an Id other than the coordinator, ordered by slot; no members gives 0 even when
                // commands are not allowed.
                if (net == null || string.IsNullOrEmpty(net.NetId) || string.IsNullOrEmpty(net.Coordinator)) return -1;
                slots = _system.Modules
                    .Where(m => m.Network == key && !SameId(m.Id, net.Coordinator) && !string.IsNullOrEmpty(m.Id))
                    .OrderBy(m => m.Slot).Select(m => m.Slot).ToList();
            }
            if (slots.Count == 0 || !CommandsAllowed()) return slots.Count == 0 ? 0 : -2;
            Log("Reconectando " + slots.Count + " módulo(s) na " + HmZigbee.NetworkName(key, true) + ", um a cada " + RejoinStep.TotalSeconds + " s");
            RaiseActivity("rejoin:" + key + ":" + slots.Count.ToString(CultureInfo.InvariantCulture));
            // Fire-and-forget: the count is returned at once while the loop keeps running in the
            // background.
            _ = RejoinLoopAsync(key, slots);
            return slots.Count;
        }

        private async Task DelayedRejoinAsync(string key)
        {
            // Waits RejoinDelay, then rejoins only if the controller has not been disposed
            // meanwhile.
            await Task.Delay(RejoinDelay).ConfigureAwait(false);
            if (!_disposed) RejoinMembers(key);
        }

        private async Task RejoinLoopAsync(string key, List<int> slots)
        {
            // The first member is sent at once and each later one after RejoinStep. Every slot is
            // checked again under the lock and skipped if it was removed, moved to another
            // network, or the network lost its number.
            for (int i = 0; i < slots.Count; i++)
            {
                if (i > 0) await Task.Delay(RejoinStep).ConfigureAwait(false);
                if (_disposed) return;
                int slot = slots[i];
                string command = null;
                string host = null;
                lock (_lock)
                {
                    var rec = _system.BySlot(slot);
                    var net = _system.Net(key);
                    if (rec == null || rec.Network != key || net == null || string.IsNullOrEmpty(net.NetId)) continue;
                    rec.Role = "MEMBER";
                    rec.ZbPending = true;
                    rec.ZbTries = 0;
                    rec.ZbGaveUp = false;
                    rec.Ready = false;
                    command = HmProtocol.JoinZigbee(net.NetId);
                    _zbLast.Remove(slot);
                    AllowZigbeeCommand(slot, command, explicitRequest: true);
                    host = rec.Ip;
                }
                RaiseSystem();
                SendZigbee(slot, host, command);
            }
        }

        /// <summary>Solta a conexão do módulo e manda o comando Zigbee por conexão
        /// avulsa.</summary>
        private void SendZigbee(int slot, string ip, string command)
        {
            // The persistent link is stopped first, so the one-shot connection runs without it.
            Disconnect(slot, false);
            RaiseModuleState(slot);
            if (string.IsNullOrEmpty(ip)) return;
            var target = Module(slot);
            RaiseActivity("zigbee:" + (target?.Name ?? ip));
            _ = SendOneShotAsync(ip, command);
        }

        /// <summary>Pedido explícito do usuário passa sempre; o mesmo comando automático
        /// não volta para o módulo dentro do intervalo de repetição.</summary>
        private bool AllowZigbeeCommand(int slot, string command, bool explicitRequest)
        {
            var now = DateTime.UtcNow;
            // Automatic repeats of the same command are refused within ZigbeeRetry: with 120 s, a
            // repeat after 60 s is refused and one after 130 s is sent. An allowed or explicit
            // command records its time.
            if (!explicitRequest && _zbLast.TryGetValue(slot, out var last) && last.Command == command && now - last.At < ZigbeeRetry)
                return false;
            _zbLast[slot] = (command, now);
            return true;
        }

        private string EnsureNetId(string key)
        {
            // Expects the lock to be held. Numbers from NewNetId or the fallback (six hex digits,
            // 000001 up to FFFFFE) are retried while they match any network's number
            // case-insensitively or are all zeros.
            var net = _system.Net(key);
            if (!string.IsNullOrEmpty(net.NetId)) return net.NetId;
            var used = new HashSet<string>(_system.Networks.Values.Select(n => n.NetId), StringComparer.OrdinalIgnoreCase);
            string id;
            do
            {
                id = NewNetId?.Invoke() ?? _netIdRandom.Next(1, 16777215).ToString("X6", CultureInfo.InvariantCulture);
            } while (used.Contains(id) || id == "000000");
            net.NetId = id;
            Log(HmZigbee.NetworkName(key, true) + " criada com o número " + id);
            return id;
        }

        private string FindNetwork(string netId)
        {
            // Empty and all-zero numbers never match a network; otherwise the first key whose
            // number matches case-insensitively is returned.
            if (string.IsNullOrEmpty(netId) || netId == "000000") return null;
            return HmZigbee.Keys.FirstOrDefault(k =>
                string.Equals(_system.Networks[k].NetId, netId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Two empty ids never count as equal, so an unset coordinator never matches a module
        /// without an Id.
        /// </summary>
        private static bool SameId(string a, string b) =>
            !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Requests status from every module holding a live connection.</summary>
        public int RequestAllStatus()
        {
            List<HmModule> targets;
            lock (_lock)
            {
                // Modules are selected by their Online flag, which link changes and status replies
                // set, not by the presence of a link.
                targets = _system.Modules
                    .Where(m => _states.TryGetValue(m.Slot, out var st) && st.Online)
                    .ToList();
            }
            foreach (var module in targets)
                Send(module.Slot, module.Info?.StatusCommand ?? HmProtocol.Status());
            // The returned count is the number of modules selected, whether or not each send
            // succeeded.
            Log("Verificação diária: status pedido a " + targets.Count + " módulo(s)");
            return targets.Count;
        }
    }
}

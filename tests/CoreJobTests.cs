/*
 * Drives HmController against a FakeNetwork of scripted modules and checks the protocol lines it
 * sends, the records and state it keeps, and the events and log lines it produces. Each test gets
 * a fresh controller from NewController, and xUnit calls Dispose after the test. Most tests first
 * call Online, which starts the controller, announces one module and waits until that module's
 * coming-online burst is over. They then clear the module's command record and check only what
 * follows, using FakeNetwork.Wait for work the controller finishes after the call has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvvoNia.HomeManager.Core;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>One test a Core job, driving HmController as the driver does.</summary>
    public sealed class CoreJobTests : IDisposable
    {
        internal const string Ip = "127.0.1.2";
        /// <summary>
        /// A CON announcement: model, module Id, a network number, then one Y or N per output. The
        /// Y on output 1 is why the tests expect output 1 at level 100 once the module is online.
        /// </summary>
        internal const string Relay = "CON:HM-8R,AABBCC112233,000000,YNNNNNNN";
        private readonly FakeNetwork _net = new FakeNetwork();
        /// <summary>
        /// Guarded by a lock both where the controller's callback adds lines and where Logged reads
        /// them, because a test can read the log while the controller is still writing to it.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        private readonly HmController _ctl;

        public CoreJobTests()
        {
            _ctl = NewController(_net, _log);
        }

        /// <summary>
        /// Shrinks every delay so a test runs quickly. CommandDelay of zero turns pacing off unless
        /// a test raises it, as CommandsArePaced does. The 5 second KeepAlive stays out of the way
        /// unless a test lowers it. DefaultZigbeeNetwork None keeps a CON from starting any Zigbee
        /// work unless a test picks a network. Takes the network and log as arguments rather than
        /// using the fields, so any caller can build one.
        /// </summary>
        internal static HmController NewController(IHmNetwork net, List<string> log)
        {
            var license = TestLicense.Ok();
            return new HmController(net, l => { lock (log) log.Add(l); })
            {
                CommandsAllowed = () => license.CommandsAllowed,
                CommandDelay = TimeSpan.Zero,
                KeepAlive = TimeSpan.FromSeconds(5),
                RetryMin = TimeSpan.FromMilliseconds(50),
                OnlineDelay = TimeSpan.FromMilliseconds(20),
                OneShotSendDelay = TimeSpan.Zero,
                OneShotCloseDelay = TimeSpan.Zero,
                DefaultZigbeeNetwork = HmZigbee.None,
                RejoinDelay = TimeSpan.FromMilliseconds(10),
                RejoinStep = TimeSpan.FromMilliseconds(10),
            };
        }

        public void Dispose() { _ctl.Dispose(); }

        /// <summary>Starts the controller and brings one module online through its CON, until the module got all that coming online sends.</summary>
        private FakeModule Online(string con = Relay, string ip = Ip)
        {
            // The fake module must exist at the address before the CON arrives, so that the
            // controller's connection has something to reach.
            var m = _net.Module(ip);
            _ctl.Start();
            _net.Udp.Announce(con, ip);
            // An RF module sends no I/O configuration, so VER is enough for it. Any other module
            // is done only when its last output's CFGOUT has gone out exactly once. For the
            // 8-output relay that is one line starting "CFGOUT,8,". Without this wait, a later
            // Clear could run in the middle of the burst.
            FakeNetwork.Wait(() => _ctl.IsOnline(1) && m.Got("VER") && (_ctl.Module(1).Info.IsRf
                || _ctl.Module(1).IoConfigured && m.Only("CFGOUT," + _ctl.Module(1).Info.Outputs + ",").Length == 1));
            return m;
        }

        private bool Logged(string text) { lock (_log) return _log.Any(l => l.Contains(text)); }

        [Fact]
        public void SystemStoredAndLoaded()
        {
            // Round-trips a whole system through JSON. Next numbers are derived from the stored
            // ones: slot 3 gives NextSlot 4, and blind 4 gives NextBlind 5.
            var system = new HmSystem();
            system.Networks["B"].NetId = "00ABCD";
            system.Networks["B"].Coordinator = "ID1";
            var m = new HmModule { Slot = 3, Id = "ID1", Model = "HM-RF", Ip = "127.0.1.9", Network = "B", Role = HmZigbee.Coordinator, TemperatureOffset = -2 };
            m.Blinds.Add(new HmRfBlind { Number = 4, Model = "Fixed 24-bit", Code = "F00A0B0", TravelSeconds = 40, OpenCode = "x" });
            system.Modules.Add(m);
            _ctl.Load(system);

            var back = HmSystem.FromJson(_ctl.System.ToJson());
            Assert.Equal("00ABCD", back.Net("B").NetId);
            Assert.Equal("ID1", back.Net("B").Coordinator);
            Assert.Equal(4, back.NextSlot);
            var rm = back.BySlot(3);
            Assert.Equal(HmZigbee.Coordinator, rm.Role);
            Assert.Equal(-2, rm.TemperatureOffset);
            Assert.Equal(5, rm.NextBlind);
            var b = rm.Blind(4);
            Assert.Equal(("Fixed 24-bit", "F00A0B0", 40, "x"), (b.Model, b.Code, b.TravelSeconds, b.OpenCode));
        }

        [Fact]
        public void DiscoveryFindsAndUpdatesModules()
        {
            _net.Macs[Ip] = "AA:BB:CC:DD:EE:FF";
            var added = new List<string>();
            _ctl.Activity += a => added.Add(a);
            Online();
            // The controller's first UDP send is the connection request, and Search sends a second
            // one.
            Assert.Equal(HmProtocol.RequestConnection(), _net.Udp.Sent[0]);
            var m = _ctl.Module(1);
            Assert.Equal(("AABBCC112233", "HM-8R", Ip, "AA:BB:CC:DD:EE:FF"), (m.Id, m.Model, m.Ip, m.Mac));
            // The Activity name is the model joined to the last six characters of the module Id.
            Assert.Contains("new:HM-8R-112233", added);
            Assert.Equal(100, _ctl.Level(1, 1));

            _ctl.Search();
            Assert.Equal(2, _net.Udp.Sent.Count(s => s == "REQCON"));

            // The same module at a new address keeps its slot.
            _net.Module("127.0.1.7");
            // A known Id announcing from a new address updates the address of slot 1 instead of
            // adding a module.
            _ctl.HandleAnnouncementAsync(Relay, "127.0.1.7").Wait();
            Assert.Equal("127.0.1.7", _ctl.Module(1).Ip);

            _ctl.HandleAnnouncementAsync("CON:XX-99,FFEEDDCCBBAA,000000,", "127.0.1.8").Wait();
            Assert.True(Logged("modelo não suportado"));
            // With AcceptNewModules off, an unknown Id is ignored, so the unsupported XX-99 and
            // this HM-4D leave only the first module.
            _ctl.AcceptNewModules = false;
            _ctl.HandleAnnouncementAsync("CON:HM-4D,0102030405,000000,", "127.0.1.9").Wait();
            Assert.Single(_ctl.System.Modules);
        }

        [Fact]
        public void ModulesAddedAndDroppedByIp()
        {
            // The list is trimmed, empty entries are skipped and repeats are dropped, giving slots
            // 1 and 2 in list order.
            _ctl.SetManualIps(new[] { " 127.0.1.5 ", "127.0.1.6", "", "127.0.1.6" });
            Assert.Equal(new[] { "127.0.1.5", "127.0.1.6" }, _ctl.System.Modules.Select(m => m.Ip));
            // The announcement fills in Id and model for the slot whose address matches, and the
            // HM-4D model gives it four inputs.
            _ctl.HandleAnnouncementAsync("CON:HM-4D,0102030405,000000,", "127.0.1.6").Wait();
            var named = _ctl.Module(2);
            Assert.Equal(("0102030405", "HM-4D", 4), (named.Id, named.Model, named.Inputs.Count));

            // The one that announced its Id stays when its IP leaves the list.
            _ctl.SetManualIps(new string[0]);
            Assert.Equal(new[] { 2 }, _ctl.System.Modules.Select(m => m.Slot));
        }

        [Fact]
        public void LinkKeepsAliveWatchesAndReconnects()
        {
            // STT serves as the keep-alive. The fake module stays silent, so after three
            // unanswered ones the link is dropped and reopened, which is why the wait is for a
            // second connection, allowed up to 5000.
            _ctl.KeepAlive = TimeSpan.FromMilliseconds(100);
            var m = Online();
            FakeNetwork.Wait(() => m.Commands.Count(c => c == "STT") >= 3);

            // A silent module is dropped after three keep-alives and the link comes back.
            FakeNetwork.Wait(() => m.Connections >= 2, 5000);
            Assert.True(Logged("sem resposta do módulo"));

            // While connections are refused, the module stays offline and each failure is logged.
            // It comes back online once connections are accepted again.
            m.Refuse = true;
            m.Drop();
            FakeNetwork.Wait(() => !_ctl.IsOnline(1));
            FakeNetwork.Wait(() => Logged("falha ao conectar"));
            m.Refuse = false;
            FakeNetwork.Wait(() => _ctl.IsOnline(1));
        }

        [Fact]
        public void CommandsArePaced()
        {
            _ctl.CommandDelay = TimeSpan.FromMilliseconds(100);
            var m = Online();
            m.Clear();
            var start = DateTime.UtcNow;
            for (int o = 1; o <= 4; o++) _ctl.TurnOn(1, o);
            FakeNetwork.Wait(() => m.Only("OUT,").Length == 4);
            // Four commands 100 ms apart have three gaps, 300 ms in all. The test asks for 280 to
            // leave room for timer slack.
            Assert.True(DateTime.UtcNow - start >= TimeSpan.FromMilliseconds(280));
        }

        [Fact]
        public void ComingOnlineQueriesAndConfiguresOnce()
        {
            var m = Online();
            // Coming online asks for status, then version, then each output's level, then sends
            // the input, analog and per-output configuration. The input configuration has one
            // digit per input.
            Assert.Equal(new[] { "STT", "VER" }, m.Commands.Take(2));
            for (int o = 1; o <= 8; o++) Assert.True(m.Got("PCT?," + o));
            Assert.True(m.Got("CFGIN,00000000") && m.Got("CFGAN,0") && m.Got("CFGOUT,8,0"));

            m.Clear();
            // After a reconnect the levels are queried again, but IoConfigured stays set, so no
            // CFG line is sent twice.
            m.Drop();
            FakeNetwork.Wait(() => m.Got("PCT?,8"));
            Assert.DoesNotContain(m.Commands, c => c.StartsWith("CFG"));
        }

        [Fact]
        public void VersionCorrectsTheModelOfAModuleAddedByIp()
        {
            var m = _net.Module(Ip);
            // A module added only by address has no known model. The VER reply supplies the model
            // and firmware, so the record gets four outputs and a four-digit CFGIN.
            m.Reply = c => c == "VER" ? "VER:HM-4D,2.1" : null;
            _ctl.SetManualIps(new[] { Ip });
            _ctl.Start();
            FakeNetwork.Wait(() => m.Got("CFGIN,0000"));
            var rec = _ctl.Module(1);
            Assert.Equal(("HM-4D", 4), (rec.Model, rec.OutputInit.Count));
            Assert.Equal("2.1", _ctl.State(1).Firmware);
        }

        [Fact]
        public void AnnouncementBeforeTheVersionReplySetsUpAModuleAddedByIp()
        {
            var m = _net.Module(Ip);
            _ctl.SetManualIps(new[] { Ip });
            _ctl.Start();
            FakeNetwork.Wait(() => m.Got("VER"));
            // The CON arrives after VER was sent but before its reply. It still sets the output
            // levels, and the later reply completes the setup for a four-output module.
            _ctl.HandleAnnouncementAsync("CON:HM-4D,0102030405,000000,YNNN", Ip).Wait();
            Assert.Equal(100, _ctl.Level(1, 1));
            m.Say("VER:HM-4D,2.1");
            FakeNetwork.Wait(() => m.Got("PCT?,4") && m.Got("CFGIN,0000"));
        }

        [Fact]
        public void ReportsReachStateAndEvents()
        {
            var outputs = new List<(int, int, int)>();
            var inputs = new List<(int, InputType, int)>();
            _ctl.OutputChanged += (s, o, l) => outputs.Add((s, o, l));
            _ctl.InputChanged += (s, i, t, v) => inputs.Add((i, t, v));
            var m = Online();
            _ctl.SetInputType(1, 2, InputType.Sensor);

            // STT carries the analog code and value, two fuse flags and a memory flag. Here the
            // memory flag is not OK, which is logged as a memory read error.
            m.Say("STT:T21,1,0,0");
            m.Say("PCT:3,55");
            // Each BTN press is an event, so the two identical presses give two Pulsador events
            // for input 1. The repeated BTS state gives only one event, for input 2, now set as a
            // sensor.
            m.Say("BTN:1,1");
            m.Say("BTN:1,1");
            m.Say("BTS:01000000");
            m.Say("BTS:01000000");
            m.Say("ERR:falha");
            // Waiting for the ERR line to be logged relies on the earlier lines having been
            // handled before it.
            FakeNetwork.Wait(() => Logged("falha"));

            var st = _ctl.State(1);
            Assert.Equal(('T', 21, true, false, false), (st.AnalogCode, st.AnalogValue.Value, st.Fuse1Ok.Value, st.Fuse2Ok.Value, st.MemoryOk));
            Assert.Contains((1, 3, 55), outputs);
            Assert.Equal(new[] { (1, InputType.Pulsador, 1), (1, InputType.Pulsador, 1), (2, InputType.Sensor, 1) }, inputs);
            Assert.True(Logged("erro na leitura da memória"));
        }

        [Fact]
        public void OutputCommands()
        {
            var m = Online("CON:HM-4D,0102030405,000000,NNNN");
            // The ramp follows each OUT command as its last number. Lento gives 4 and Instantaneo
            // gives 0. TurnOn sends level 100 and TurnOff level 0.
            _ctl.DimmerRamp = RampRate.Lento;
            m.Clear();
            Assert.True(_ctl.SetLevel(1, 2, 40));
            Assert.True(_ctl.SetLevel(1, 2, 60, RampRate.Instantaneo));
            Assert.True(_ctl.TurnOn(1, 1));
            Assert.True(_ctl.TurnOff(1, 1));
            Assert.True(_ctl.Toggle(1, 3));
            Assert.True(_ctl.StopRamp(1, 2));
            Assert.True(_ctl.Pulse(1, 4, 500));
            // An HM-4D has four outputs, so output 5 is refused and nothing is sent, leaving seven
            // commands.
            Assert.False(_ctl.SetLevel(1, 5, 10));
            var outputCommands = new[] { "OUT,", "TGL,", "STOP,", "PULSE," };
            FakeNetwork.Wait(() => m.Only(outputCommands).Length == 7);
            Assert.Equal(new[] { "OUT,2,40,4", "OUT,2,60,0", "OUT,1,100,4", "OUT,1,0,4", "TGL,3", "STOP,2", "PULSE,4,500" }, m.Only(outputCommands));
        }

        [Fact]
        public void ModuleSettings()
        {
            var m = Online();
            m.Clear();
            // InterruptorAntirepique puts a 4 in the third input digit, and Luminosidade sends
            // CFGAN,3. The offset of 25 is stored as 10 and followed by an STT. Output 2 set to
            // Desligado sends CFGOUT,2,2.
            _ctl.SetInputType(1, 3, InputType.InterruptorAntirepique);
            _ctl.SetAnalogType(1, AnalogType.Luminosidade);
            _ctl.SetTemperatureOffset(1, 25);
            _ctl.SetOutputInit(1, 2, OutputInitState.Desligado);
            FakeNetwork.Wait(() => m.Only("CFG", "STT").Length == 4);
            Assert.Equal(new[] { "CFGIN,00400000", "CFGAN,3", "STT", "CFGOUT,2,2" }, m.Only("CFG", "STT"));
            Assert.Equal(10, _ctl.Module(1).TemperatureOffset);

            m.Clear();
            // Resending sends the whole configuration, inputs first and output 8 last, and keeps
            // the input type set above.
            _ctl.ResendConfiguration(1);
            FakeNetwork.Wait(() => m.Got("CFGOUT,8,0"));
            Assert.Equal("CFGIN,00400000", m.Only("CFG")[0]);
            Assert.True(_ctl.Module(1).IoConfigured);
        }

        [Fact]
        public void InputActionMemory()
        {
            var m = Online();
            m.Clear();
            // Applying the default I/O writes eight MEM blocks and sets DefaultIo. Clearing writes
            // every block empty, including block 7, and resets the flag.
            Assert.True(_ctl.ApplyDefaultIo(1));
            FakeNetwork.Wait(() => m.Only("MEM,").Length == 8);
            Assert.Equal("MEM,0,01T01", m.Only("MEM,")[0]);
            Assert.True(_ctl.Module(1).DefaultIo);

            m.Clear();
            Assert.True(_ctl.ClearMemory(1));
            FakeNetwork.Wait(() => m.Only("MEM,").Length == HmProtocol.MemoryBlocks);
            Assert.Equal("MEM,7,", m.Only("MEM,")[7]);
            Assert.False(_ctl.Module(1).DefaultIo);
        }

        [Fact]
        public void ReplacedModuleInheritsSlot()
        {
            Online();
            // The relay blind on pair 2 is checked again after the swap, to show the slot's
            // settings pass to the new module.
            _ctl.SetRelayBlind(1, 2, true);
            Assert.True(_ctl.BeginReplace(1, out var error));
            Assert.Equal(1, _ctl.ReplacingSlot);
            FakeNetwork.Wait(() => !_ctl.IsOnline(1));

            var fresh = _net.Module("127.0.1.3");
            // A module with a new Id announcing during the replacement takes slot 1 instead of a
            // new slot, is configured, and ends the replacement.
            _net.Udp.Announce("CON:HM-8R,998877665544,000000,NNNNNNNN", "127.0.1.3");
            FakeNetwork.Wait(() => _ctl.IsOnline(1) && fresh.Got("CFGIN,00000000"));
            var m = _ctl.Module(1);
            Assert.Equal(("998877665544", "127.0.1.3", 2), (m.Id, m.Ip, m.RelayBlinds[0].Pair));
            Assert.Single(_ctl.System.Modules);
            Assert.Null(_ctl.ReplacingSlot);
        }

        [Fact]
        public void RebootById()
        {
            Online();
            Assert.True(_ctl.Reboot(1));
            // Reboot goes out over UDP with the module Id, not over the module's link.
            Assert.Equal("REBOOT,AABBCC112233", _net.Udp.Sent.Last());
        }

        [Fact]
        public void RemoveReleasesZigbee()
        {
            var m = Online();
            // Removing with the Zigbee flag set sends ZBRESET to the module. A second remove of
            // the same slot fails with "unknown".
            Assert.True(_ctl.Remove(1, true, out _));
            Assert.Empty(_ctl.System.Modules);
            FakeNetwork.Wait(() => m.Got("ZBRESET"));
            Assert.False(_ctl.Remove(1, false, out var error));
            Assert.Equal("unknown", error);
        }

        [Fact]
        public void CurtainOnRelayPair()
        {
            var m = Online();
            // Pair n uses outputs 2n-1 and 2n, so pair 2 drives outputs 3 and 4 (BLIND,3,4,O).
            // Pair 5 would need outputs 9 and 10, which an 8-output relay lacks.
            Assert.True(_ctl.SetRelayBlind(1, 2, true));
            Assert.False(_ctl.SetRelayBlind(1, 5, true));
            // A travel time of 400 is stored as 300.
            Assert.True(_ctl.SetRelayBlindTravel(1, 2, 400));
            Assert.Equal(300, _ctl.Module(1).RelayBlind(2).TravelSeconds);
            m.Clear();
            Assert.True(_ctl.RelayBlindCommand(1, 2, RfAction.Open));
            // Program is refused for a relay blind, and pair 1 is refused because it was never set
            // as a blind.
            Assert.False(_ctl.RelayBlindCommand(1, 2, RfAction.Program));
            Assert.False(_ctl.RelayBlindCommand(1, 1, RfAction.Open));
            FakeNetwork.Wait(() => m.Got("BLIND,3,4,O"));
        }

        [Fact]
        public void RfCurtains()
        {
            var m = Online("CON:HM-RF,5566778899AA,000000,");
            var learned = new List<(int, int, RfAction)>();
            _ctl.RfLearned += (s, n, a) => learned.Add((s, n, a));
            Assert.Equal(1, _ctl.AddBlind(1));
            Assert.Equal(2, _ctl.AddBlind(1));
            Assert.True(_ctl.RemoveBlind(1, 2));
            // The model name matches regardless of case, and the fixed model gets a code of F
            // followed by six hex digits.
            Assert.True(_ctl.SetBlindModel(1, 1, "fixed 24-BIT"));
            var code = _ctl.Blind(1, 1).Code;
            Assert.Matches("^F[0-9A-F]{6}$", code);
            Assert.True(_ctl.NewBlindCode(1, 1));
            // The first argument is read before the assignment, so the old code is compared with
            // the new one and code keeps the new one for the RF checks.
            Assert.NotEqual(code, code = _ctl.Blind(1, 1).Code);
            Assert.True(_ctl.SetBlindTravel(1, 1, 2));
            // A travel time of 2 is stored as 5.
            Assert.Equal(5, _ctl.Blind(1, 1).TravelSeconds);
            m.Clear();
            Assert.True(_ctl.BlindCommand(1, 1, RfAction.Program));
            Assert.True(_ctl.BlindCommand(1, 1, RfAction.Close));
            FakeNetwork.Wait(() => m.Only("RF,").Length == 2);
            Assert.Equal(new[] { "RF," + code + ":P", "RF," + code + ":C" }, m.Only("RF,"));

            Assert.True(_ctl.SetBlindModel(1, 1, HmRfModel.Generic));
            // A Generic blind has no code until one is learned, so Open is refused. Learning sends
            // learnrf, and the RFL reply fires RfLearned, ends learning and gives Open the learned
            // code.
            Assert.False(_ctl.BlindCommand(1, 1, RfAction.Open));
            Assert.True(_ctl.LearnBlind(1, 1, RfAction.Open));
            FakeNetwork.Wait(() => m.Got("learnrf"));
            m.Say("RFL:A1B2C3");
            FakeNetwork.Wait(() => learned.Count == 1);
            Assert.Equal((1, 1, RfAction.Open), learned[0]);
            Assert.Null(_ctl.Learning);
            Assert.True(_ctl.BlindCommand(1, 1, RfAction.Open));
            FakeNetwork.Wait(() => m.Got("RF,A1B2C3"));
        }

        [Fact]
        public void ZigbeeCreatedOnConAndGivenUp()
        {
            _ctl.DefaultZigbeeNetwork = "A";
            _ctl.ZigbeeRetry = TimeSpan.Zero;
            // A fixed NetId makes the ZBCREATE line predictable. ZigbeeRetry of zero lets every
            // later CON retry at once.
            _ctl.NewNetId = () => "00C0DE";
            var m = _net.Module(Ip);
            _ctl.Start();
            _ctl.HandleAnnouncementAsync(Relay, Ip).Wait();
            // The module has to join network A first, so only ZBCREATE is sent and the module
            // stays offline.
            Assert.Equal(new[] { "ZBCREATE,00C0DE" }, m.Commands);
            Assert.False(_ctl.IsOnline(1));
            Assert.Contains("configurando", _ctl.NetworkText("A", true));

            _ctl.HandleAnnouncementAsync(Relay, Ip).Wait();
            _ctl.HandleAnnouncementAsync(Relay, Ip).Wait();
            _ctl.HandleAnnouncementAsync(Relay, Ip).Wait();
            // Four announcements send ZBCREATE only three times. The last attempt gives up and the
            // module then comes online outside the network.
            Assert.Equal(3, m.Commands.Count(c => c == "ZBCREATE,00C0DE"));
            Assert.True(_ctl.Module(1).ZbGaveUp);
            Assert.StartsWith("did not confirm Network A", _ctl.ModuleZigbeeText(1, false));
            FakeNetwork.Wait(() => _ctl.IsOnline(1));

            // A CON carrying the new network number confirms the module as coordinator of network
            // A.
            _ctl.HandleAnnouncementAsync(Relay.Replace("000000", "00C0DE"), Ip).Wait();
            Assert.Equal("Coordenador da Rede A (00C0DE)", _ctl.ModuleZigbeeText(1, true));
            Assert.Equal("Number 00C0DE - coordinator HM-8R-112233 - 1 module", _ctl.NetworkText("A", false));
        }

        [Fact]
        public void ModuleZigbeeChosenAndMembersRejoined()
        {
            var coord = Online();
            var member = _net.Module("127.0.1.3");
            _net.Udp.Announce("CON:HM-4D,0102030405,000000,NNNN", "127.0.1.3");
            FakeNetwork.Wait(() => _ctl.IsOnline(2));

            // With no role given, module 1 becomes the coordinator and creates network B with a
            // new number. Module 2 then joins as a member with that number.
            Assert.True(_ctl.SetModuleZigbee(1, "B", null, out _));
            FakeNetwork.Wait(() => coord.Commands.Any(c => c.StartsWith("ZBCREATE,")));
            var netId = _ctl.System.Net("B").NetId;
            Assert.True(_ctl.SetModuleZigbee(2, "B", "MEMBER", out _));
            FakeNetwork.Wait(() => member.Got("ZBJOIN," + netId));
            Assert.Equal("AABBCC112233", _ctl.System.Net("B").Coordinator);

            member.Clear();
            // Rejoining returns how many members were told to rejoin, and -1 for a network that
            // does not exist.
            Assert.Equal(1, _ctl.RejoinMembers("B"));
            FakeNetwork.Wait(() => member.Got("ZBJOIN," + netId));
            Assert.Equal(-1, _ctl.RejoinMembers("C"));
            // Leaving Zigbee sends ZBRESET to the member.
            Assert.True(_ctl.SetModuleZigbee(2, HmZigbee.None, null, out _));
            FakeNetwork.Wait(() => member.Got("ZBRESET"));
            Assert.Equal("no Zigbee network", _ctl.ModuleZigbeeText(2, false));
        }

        [Fact]
        public void DailyStatusAndDirectAnnouncement()
        {
            var m = Online();
            m.Clear();
            Assert.Equal(1, _ctl.RequestAllStatus());
            FakeNetwork.Wait(() => m.Got("STT"));
            Assert.True(Logged("Verificação diária"));
            // A line that is not a CON is dropped at once, returning the completed task without
            // any asynchronous work.
            Assert.Equal(Task.CompletedTask, _ctl.HandleAnnouncementAsync("lixo", Ip));
        }
    }
}

/*
 * Checks the pure Core rules without sockets or a driver: protocol line parsing and command
 * building, model lookup, ramp mapping, Zigbee handling of module announcements, RF code
 * generation and building, the JSON reader and writer, and the migration of an older
 * single-network configuration. The Zigbee tests drive a controller built by CoreJobTests over
 * FakeNetwork, so announcements arrive as direct calls and every command a module receives can be
 * counted. RepeatingRandom fixes the random RF codes by handing out preset bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoNia.HomeManager.Core;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>The rules the Core jobs rest on.</summary>
    public sealed class CoreRuleTests
    {
        [Fact]
        public void ParsingAcceptsTheProtocolAndRejectsTheRest()
        {
            // The network field arrives in lower case; the expected tuple shows it upper-cased,
            // Last6 taken as the last six characters of the module id, and the trailing CR LF
            // ignored.
            var con = HmProtocol.ParseCon("CON:HM-8R,AABBCC112233,00c0de,YN\r\n");
            Assert.Equal(("HM-8R", "AABBCC112233", "00C0DE", "YN", "112233"), (con.Model, con.ModuleId, con.Network, con.Outputs, con.Last6));
            // A line that does not start with CON, a CON line with an empty module id, or one with
            // too few fields gives null rather than a partial result.
            Assert.Null(HmProtocol.ParseCon("VER:HM-8R,1.0"));
            Assert.Null(HmProtocol.ParseCon("CON:HM-8R,,000000"));
            Assert.Null(HmProtocol.ParseCon("CON:HM-8R,ID"));

            // An ERR reply is flagged as an error, a bare "ack" is upper-cased to the id ACK with
            // empty data, and a line without a letter id or with only spaces gives null.
            Assert.True(HmProtocol.Parse("ERR:comando").IsError);
            Assert.Equal(("ACK", ""), (HmProtocol.Parse("ack").Id, HmProtocol.Parse("ack").Data));
            Assert.Null(HmProtocol.Parse("12:34"));
            Assert.Null(HmProtocol.Parse("  "));

            // In a status line "-" leaves a fuse state unknown (null) rather than false, and with
            // the memory field absent the expected MemoryOk is true.
            var none = HmProtocol.ParseStatus("X,-,1");
            Assert.Equal(('X', (bool?)null, (bool?)true, true), (none.AnalogCode, none.Fuse1Ok, none.Fuse2Ok, none.MemoryOk));
            // A lower-case analog code is upper-cased and the digits after it become AnalogValue,
            // 80 here; a 0 in the memory field gives false.
            var light = HmProtocol.ParseStatus("l80,0,0,0");
            Assert.Equal(('L', 80, false), (light.AnalogCode, light.AnalogValue, light.MemoryOk));

            // Each Try parser returns false on a malformed argument: a level with no value, an
            // input number that is not numeric, an empty version.
            Assert.False(HmProtocol.TryParseLevel("3", out _, out _));
            Assert.False(HmProtocol.TryParseInput("a,1", out _, out _));
            Assert.False(HmProtocol.TryParseVersion("", out _, out _));
            // Frame puts "#" before the command and CR LF after it; Printable shows those control
            // characters as escapes, and any other one, such as 0x01, as \x with two hex digits.
            Assert.Equal("#STT\\r\\n\\x01", HmProtocol.Printable(HmProtocol.Frame("STT") + "\u0001"));
        }

        [Fact]
        public void OutputCommandsFollowTheModel()
        {
            // Model lookup ignores case, and an unknown model gives null.
            var relay = HmModelInfo.Find("hm-8r");
            // On the relay model any non-zero level is sent as 100 with no ramp field; on HM-4D
            // the level 130 is capped at 100 and Instantaneo adds the ramp field 0.
            Assert.Equal("OUT,1,100", HmProtocol.OutputLevel(relay, 1, 30, RampRate.Lento));
            Assert.Equal("OUT,1,100,0", HmProtocol.OutputLevel(HmModelInfo.Find("HM-4D"), 1, 130, RampRate.Instantaneo));
            Assert.Null(HmModelInfo.Find("HM-99"));
            // A ramp time in milliseconds maps to a named rate: 800 ms gives Medio and 5000 ms
            // gives MuitoLento.
            Assert.Equal(RampRate.Medio, ConfigRamp(800));
            Assert.Equal(RampRate.MuitoLento, ConfigRamp(5000));
        }

        private static RampRate ConfigRamp(int ms) { return HmProtocol.RateFromMilliseconds(ms); }

        [Fact]
        public void ZigbeeOnConJoinsAKnownNumberAndLogsAMismatchOnce()
        {
            // Network C is preset with the number 00ABCD and a coordinator other than this module,
            // so an announcement carrying 00ABCD can only join C as a member.
            var net = new FakeNetwork();
            var log = new List<string>();
            var system = new HmSystem();
            system.Networks["C"].NetId = "00ABCD";
            system.Networks["C"].Coordinator = "OUTRO";
            using (var ctl = CoreJobTests.NewController(net, log))
            {
                ctl.Load(system);
                ctl.DefaultZigbeeNetwork = "A";
                var m = net.Module(CoreJobTests.Ip);
                // Replacing the announcement's 000000 field with 00ABCD makes the module report
                // network C's number; the expected record is on C, a member and ready, and no
                // command was sent to change it.
                ctl.HandleAnnouncementAsync(CoreJobTests.Relay.Replace("000000", "00ABCD"), CoreJobTests.Ip).Wait();
                var rec = ctl.Module(1);
                Assert.Equal(("C", HmZigbee.Member, true), (rec.Network, rec.Role, rec.Ready));
                Assert.Empty(m.Commands);

                // Two announcements with 00FFFF, a number no network uses, must log the "não foi
                // reconfigurado" mismatch only once, still without sending a command.
                ctl.HandleAnnouncementAsync(CoreJobTests.Relay.Replace("000000", "00FFFF"), CoreJobTests.Ip).Wait();
                ctl.HandleAnnouncementAsync(CoreJobTests.Relay.Replace("000000", "00FFFF"), CoreJobTests.Ip).Wait();
                Assert.Single(log, l => l.Contains("não foi reconfigurado"));
                Assert.Empty(m.Commands);
            }
        }

        [Fact]
        public void ZigbeeAutomaticCommandIsNotRepeatedWithinTheRetryWindow()
        {
            var net = new FakeNetwork();
            using (var ctl = CoreJobTests.NewController(net, new List<string>()))
            {
                ctl.DefaultZigbeeNetwork = "A";
                var m = net.Module(CoreJobTests.Ip);
                // With network A as default, the first announcement makes the controller send one
                // Zigbee command; the immediate repeat falls within the retry window, so the
                // command count and ZbTries both stay at 1.
                ctl.HandleAnnouncementAsync(CoreJobTests.Relay, CoreJobTests.Ip).Wait();
                ctl.HandleAnnouncementAsync(CoreJobTests.Relay, CoreJobTests.Ip).Wait();
                Assert.Single(m.Commands);
                Assert.Equal(1, ctl.Module(1).ZbTries);
            }
        }

        /// <summary>
        /// Random whose NextBytes hands out queued arrays in order, so a test fixes each draw;
        /// every draw consumes one array, which must be at least as long as the buffer.
        /// </summary>
        private sealed class RepeatingRandom : Random
        {
            private readonly Queue<byte[]> _values;
            public RepeatingRandom(params byte[][] values) { _values = new Queue<byte[]>(values); }
            public override void NextBytes(byte[] buffer) { Array.Copy(_values.Dequeue(), buffer, buffer.Length); }
        }

        [Fact]
        public void RfCodesAreUniqueAcrossTheSystemAndBuiltPerKind()
        {
            var other = new HmRfBlind { Model = "Fixed 24-bit", Code = "F010203" };
            var blind = new HmRfBlind { Model = "Fixed 24-bit" };
            // The first draw, bytes 1 2 3, would give F010203, the code other already holds; the
            // expected F040506 comes from the second draw, so a clash with any blind in the list
            // forces a new draw.
            HmRf.GenerateCode(blind, new[] { other, blind }, new RepeatingRandom(new byte[] { 1, 2, 3 }, new byte[] { 4, 5, 6 }));
            Assert.Equal("F040506", blind.Code);

            var rolling = new HmRfBlind { Model = "Rolling 32-bit" };
            // A rolling model takes four bytes; Build for Stop gives "RF," then the code R01020304
            // and the action suffix ":S".
            HmRf.GenerateCode(rolling, new HmRfBlind[0], new RepeatingRandom(new byte[] { 1, 2, 3, 4 }));
            Assert.Equal("RF,R01020304:S", HmRf.Build(rolling, RfAction.Stop));

            // A blind whose model is not known is of the Learned kind: Build returns null for
            // Program and for any action with no learned code, such as Open, and sends the learned
            // code itself for Close.
            var learned = new HmRfBlind { Model = "unknown", CloseCode = "C1" };
            Assert.Equal(RfKind.Learned, learned.Info.Kind);
            Assert.Null(HmRf.Build(learned, RfAction.Open));
            Assert.Null(HmRf.Build(learned, RfAction.Program));
            Assert.Equal("RF,C1", HmRf.Build(learned, RfAction.Close));
            Assert.Equal("aprendido: fechar", learned.Describe(true));
            // TryParseLearned rejects an RFL line with no code and a line of another type.
            Assert.False(HmRf.TryParseLearned("RFL:", out _));
            Assert.False(HmRf.TryParseLearned("STT:X", out _));
        }

        [Fact]
        public void JsonRoundTripsAndRejectsBrokenText()
        {
            // The value mixes escapes (quote, backslash, newline, a non-ASCII letter), a negative
            // exponent number, true, null and a nested list, so the round trip covers each JSON
            // value kind.
            var value = new Dictionary<string, object>
            {
                { "s", "aspas \" barra \\ linha\n é" }, { "n", -1.5e3 }, { "b", true }, { "z", null },
                { "l", new List<object> { 1.0, "x", new Dictionary<string, object>() } },
            };
            var back = (Dictionary<string, object>)MiniJson.Parse(MiniJson.Serialize(value));
            Assert.Equal(value["s"], back["s"]);
            // Numbers come back as doubles, -1.5e3 as -1500.0; StrList keeps only the string items
            // of the mixed list, so "x" alone remains.
            Assert.Equal(-1500.0, JsonExtensions.Num(back, "n"));
            Assert.True(JsonExtensions.Bool(back, "b"));
            Assert.Null(back["z"]);
            Assert.Equal(new[] { "x" }, JsonExtensions.StrList(back, "l"));
            Assert.Equal("\u00e9", MiniJson.Parse("\"\\u00e9\""));

            // An unclosed object, a missing colon, a trailing comma, an unterminated string, a cut
            // literal, text after the value and empty input each throw FormatException.
            foreach (var broken in new[] { "{", "{\"a\" 1}", "[1,]", "\"sem fim", "tru", "{} x", "" })
                Assert.Throws<FormatException>(() => MiniJson.Parse(broken));
            // HmSystem.FromJson does not pass that exception on: broken text yields a system with
            // no modules.
            Assert.Empty(HmSystem.FromJson("{\"modules\":[").Modules);
        }

        [Fact]
        public void SingleNetworkConfigurationIsMigratedOnce()
        {
            // Old format: one defaultNetwork number and a defaultServer module id, with each
            // module carrying its own zbNetwork and old input and output-init names.
            const string old = "{\"defaultServer\":\"id1\",\"defaultNetwork\":\"00ABCD\",\"modules\":[" +
                "{\"slot\":1,\"id\":\"ID1\",\"model\":\"HM-8R\",\"zbNetwork\":\"00ABCD\",\"inputs\":[\"Sensor\",\"Antigo\"],\"outputInit\":[\"Nada\"]}," +
                "{\"slot\":2,\"id\":\"ID2\",\"model\":\"HM-8R\",\"zbNetwork\":\"00ABCD\"}," +
                "{\"slot\":3,\"id\":\"ID3\",\"model\":\"HM-8R\",\"zbNetwork\":\"001111\"}]}";
            var system = HmSystem.FromJson(old);
            // The single number becomes network A, and the server id, matched without case,
            // becomes A's coordinator ID1.
            Assert.Equal(("00ABCD", "ID1"), (system.Net("A").NetId, system.Net("A").Coordinator));
            var m1 = system.BySlot(1);
            // The module named as server becomes A's coordinator with the applied number and role
            // recorded as already in effect; slot 2 on the same number becomes a member, while
            // slot 3 on another number gets no network.
            Assert.Equal(("A", HmZigbee.Coordinator, "00ABCD", HmZigbee.Coordinator), (m1.Network, m1.Role, m1.AppliedNetId, m1.AppliedRole));
            Assert.Equal(HmZigbee.Member, system.BySlot(2).Role);
            Assert.Equal(string.Empty, system.BySlot(3).Network);
            // The old input name "Antigo" maps to Desabilitado and the output-init name "Nada" to
            // UltimoEstado.
            Assert.Equal(new[] { InputType.Sensor, InputType.Desabilitado }, m1.Inputs.Take(2));
            Assert.Equal(OutputInitState.UltimoEstado, m1.OutputInit[0]);

            // A changed number survives a round trip through ToJson, so a file already in the new
            // format is not migrated again from stale fields.
            system.Net("A").NetId = "00EEEE";
            Assert.Equal("00EEEE", HmSystem.FromJson(system.ToJson()).Net("A").NetId);
        }
    }
}

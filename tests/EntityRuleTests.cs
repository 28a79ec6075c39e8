/*
 * Checks rules every entity keeps: destructive commands need the same command a second time,
 * selectors take keys as well as display texts in either language, and a relay shade estimates its
 * position from the travel time. The tests share the sockets collection with the driver job tests
 * and each gets its own DriverHarness.
 */
using System;
using System.Threading;
using EvvoNia.HomeManager.Core;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>The rules the driver's entities rest on.</summary>
    [Collection("sockets")]
    public sealed class EntityRuleTests : IDisposable
    {
        private readonly DriverHarness _h = new DriverHarness();

        public void Dispose() { _h.Dispose(); }

        [Fact]
        public void DestructiveCommandsNeedTheSameCommandAgain()
        {
            var m = _h.StartWithModule();
            _h.Run("module1", "clearMemory");
            // The first clearMemory only asks for confirmation within 10 s; the same command again
            // runs it and empties memory slot 7.
            Assert.Equal("Toque de novo em 10 s para confirmar", _h.Value("module1", "actionStatus"));
            _h.Run("module1", "clearMemory");
            Assert.Equal("Feito", _h.Value("module1", "actionStatus"));
            FakeNetwork.Wait(() => m.Memory[7] == string.Empty);

            // The pending removeModule is not confirmed by a different command: the first
            // removeAndRelease only arms itself and the module stays, and its repeat removes it.
            _h.Run("module1", "removeModule");
            _h.Run("module1", "removeAndRelease");
            Assert.Contains("module1", _h.DeviceIds);
            _h.Run("module1", "removeAndRelease");
            Assert.DoesNotContain("module1", _h.DeviceIds);
        }

        [Fact]
        public void SelectorsTakeKeysAndDisplayTexts()
        {
            _h.StartWithModule();
            // An unknown text leaves the pair as it was, so no shade appears, and "Nenhum" leaves
            // input 1 as Pulsador.
            _h.Run("module1", "setPair1Mode", "qualquer");
            _h.Run("module1", "setIn1Type", "Nenhum");
            Assert.Empty(_h.Platform.Controller.Module(1).RelayBlinds);
            Assert.Equal(InputType.Pulsador, _h.Platform.Controller.Module(1).Inputs[0]);
            // English display texts work as well as Portuguese ones.
            _h.Run("module1", "setPair1Mode", "Curtain (open / close)");
            Assert.Contains("relayshade1-1", _h.DeviceIds);
            _h.Run("module1", "setPair1Mode", "Two lights");
            Assert.DoesNotContain("relayshade1-1", _h.DeviceIds);

            // "ABC" is not taken as a network name and the module stays on A; "Rede C" moves it to
            // C as coordinator and warns that it restarts.
            _h.Run("module1", "setZbNetwork", "ABC");
            Assert.Equal("A", _h.Platform.Controller.Module(1).Network);
            _h.Run("module1", "setZbNetwork", "Rede C");
            Assert.Equal(("C", HmZigbee.Coordinator), (_h.Platform.Controller.Module(1).Network, _h.Platform.Controller.Module(1).Role));
            Assert.Equal("Rede Zigbee alterada - o módulo reinicia e conecta de novo", _h.Value("module1", "actionStatus"));
            // The role text is accepted in lower case.
            _h.Run("module1", "setZbRole", "membro");
            Assert.Equal(HmZigbee.Member, _h.Platform.Controller.Module(1).Role);
        }

        [Fact]
        public void ShadePositionIsEstimatedFromTheTravelTime()
        {
            var m = _h.StartWithModule();
            _h.Run("module1", "setPair1Mode", "Blind");
            const string s = "relayshade1-1";
            _h.Run(s, "setTravelSeconds", 5.0);
            // The stopwatch brackets the open and stop commands, so the check allows for the time
            // each command itself takes.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            _h.Run(s, "open");
            var opened = clock.Elapsed;
            FakeNetwork.Wait(() => m.Levels[0] == 100);
            Thread.Sleep(1000);
            var stopping = clock.Elapsed;
            _h.Run(s, "stop");
            var stopped = clock.Elapsed;
            FakeNetwork.Wait(() => m.Levels[0] == 0);
            // The time between open and stop over the 5 s travel: each 50 ms is 1%.
            var position = double.Parse(_h.Value(s, "position"), System.Globalization.CultureInfo.InvariantCulture);
            // The lower bound is the time from open returning to stop starting, the upper bound
            // from the clock's start to stop returning; for example 1020 ms and 1080 ms give 20
            // and 22.
            Assert.InRange(position, Math.Floor((stopping - opened).TotalMilliseconds / 50), Math.Ceiling(stopped.TotalMilliseconds / 50));
            // The tile text carries the same position value.
            Assert.Equal("Aberta " + position + "%", _h.Value(s, "tileStatus"));

            // A middle target is reached by time and then stopped.
            _h.Run(s, "setPosition", 60.0);
            // The relay stays on until 60% is reached and is then turned off.
            FakeNetwork.Wait(() => _h.Value(s, "position") == "60", 6000);
            FakeNetwork.Wait(() => m.Levels[0] == 0);
        }
    }
}

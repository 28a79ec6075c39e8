/*
 * Runs the controller against simulated modules over real loopback UDP sockets. Environment
 * variables point the socket network's bind and broadcast addresses at loopback, where the
 * simulated modules listen. The test searches, waits until both modules are online and report
 * their IO, then checks that a level change reaches the dimmer and that a button press comes back
 * as an input event.
 */
using System;
using System.Collections.Generic;
using EvvoNia.HomeManager.Core;
using EvvoNia.HomeManager.Host;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>Tests on loopback sockets share UDP 39090, so they run one at a time.</summary>
    [CollectionDefinition("sockets", DisableParallelization = true)]
    public sealed class SocketsCollection { }

    [Collection("sockets")]
    public sealed class SocketEndToEndTests
    {
        [Fact]
        public void SearchFindsSimulatedModulesThatComeOnlineAndReport()
        {
            // Both variables are set before HmSocketNetwork is created.
            Environment.SetEnvironmentVariable("HM_BIND_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("HM_BROADCAST_ADDRESS", "127.0.0.254");
            var outputs = new List<(int, int, int)>();
            var inputs = new List<(int, int, InputType, int)>();
            using (var modules = new SimulatedModules("127.0.0.254"))
            using (var ctl = CoreJobTests.NewController(new HmSocketNetwork(), new List<string>()))
            {
                ctl.OutputChanged += (s, o, l) => { lock (outputs) outputs.Add((s, o, l)); };
                ctl.InputChanged += (s, i, t, v) => { lock (inputs) inputs.Add((s, i, t, v)); };
                ctl.Start();
                var dimmer = modules.Start("127.0.0.2", "HM-4D", "0102030405");
                modules.Start("127.0.0.3", "HM-8R", "AABBCC112233");
                ctl.Search();
                FakeNetwork.Wait(() => ctl.IsOnline(1) && ctl.IsOnline(2) && ctl.Module(1).IoConfigured && ctl.Module(2).IoConfigured, 8000);
                // Slots are looked up by IP rather than assumed from start order.
                int slot = ctl.System.ByIp("127.0.0.2").Slot;
                Assert.Equal("0102030405", ctl.Module(slot).Id);

                Assert.True(ctl.SetLevel(slot, 2, 70));
                FakeNetwork.Wait(() => { lock (outputs) return outputs.Contains((slot, 2, 70)); });
                // Levels is zero-based, so index 1 holds output 2.
                Assert.Equal(70, dimmer.Levels[1]);

                // Pressing input 3 must come back as a Pulsador event with value 1.
                dimmer.Press(3, true);
                FakeNetwork.Wait(() => { lock (inputs) return inputs.Contains((slot, 3, InputType.Pulsador, 1)); });
            }
        }
    }
}

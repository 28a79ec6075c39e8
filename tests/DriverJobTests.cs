/*
 * Runs each driver job end to end: the host starts the driver, simulated modules are found,
 * configuration and entity commands reach the module, and the module's inputs and relays come back
 * as entity values and events. Each test gets its own DriverHarness, disposed afterwards, and the
 * sockets collection keeps these tests from running alongside the other socket tests. The texts
 * checked are the Portuguese ones unless a test switches the language.
 */
using System;
using System.Linq;
using System.Threading;
using EvvoNia.HomeManager.Core;
using EvvoNia.HomeManager.CrestronDriver;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>One test a driver job, through HomeManagerEntryPoint and the SDK stand-in as the host calls them.</summary>
    [Collection("sockets")]
    public sealed class DriverJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with a fresh driver and data
        /// folder.
        /// </summary>
        private readonly DriverHarness _h = new DriverHarness();

        public void Dispose() { _h.Dispose(); }

        /// <summary>
        /// Takes the same lock the host's handler uses when filling Changes.
        /// </summary>
        private bool Changed(string change) { lock (_h.Changes) return _h.Changes.Contains(change); }

        [Fact]
        public void HostStartsTheDriverWhichFindsModules()
        {
            // Before any module is found, the platform entity is the only device.
            Assert.Equal(new[] { HmPlatformDriver.PlatformId }, _h.DeviceIds);
            _h.StartWithModule();
            Assert.Equal("Busca automática ativa (UDP 39090)", _h.Value(HmPlatformDriver.PlatformId, "discoveryState"));
            // The label joins the model and the last six characters of the id AABBCC112233.
            Assert.Equal("HM-8R-112233", _h.Value("module1", "deviceLabel"));
        }

        [Fact]
        public void ConfigurationIsApplied()
        {
            // Language accepts a culture name here and the plain name "English" elsewhere; labels
            // change right away.
            _h.Configure("language", "en-US");
            _h.Configure("acceptNewModules", "não");
            _h.Configure("dimmerRamp", "Muito Lento");
            // Listing two addresses before start creates one module entity per address even though
            // no module answers yet.
            _h.Configure("moduleIps", "127.0.0.3, 127.0.0.9");
            Assert.Equal("Modules", _h.Value(HmPlatformDriver.PlatformId, "lblModules"));
            Assert.False(_h.Platform.Controller.AcceptNewModules);
            Assert.Equal(RampRate.MuitoLento, _h.Platform.Controller.DimmerRamp);
            // A negative ramp falls back to Instantaneo.
            _h.Configure("dimmerRamp", "-200");
            Assert.Equal(RampRate.Instantaneo, _h.Platform.Controller.DimmerRamp);
            Assert.Equal(2, _h.DeviceIds.Count(d => d.StartsWith("module")));

            _h.Host.Start();
            // The .3 address is listed and answers as HM-4D, filling slot 1; .4 is not listed and
            // new modules are refused, so it must not be added.
            _h.Modules.Start("127.0.0.3", "HM-4D", "0102030405");
            _h.Modules.Start("127.0.0.4", "HM-8R", "AABBCC112233");
            FakeNetwork.Wait(() => _h.Platform.Controller.Module(1).Model == "HM-4D", 8000);
            // Gives the .4 announcement time to be handled before checking that it was not added.
            Thread.Sleep(300);
            // Two modules: the two listed addresses, .9 included though it never answers.
            Assert.Equal(2, _h.Platform.Controller.System.Modules.Count);
        }

        [Fact]
        public void PlatformEntityShowsStateAndRunsItsCommands()
        {
            const string p = HmPlatformDriver.PlatformId;
            _h.Host.Start();
            Assert.Equal("Nenhum módulo - ligue os módulos e toque em Procurar", _h.Value(p, "modulesSummary"));
            _h.StartWithModule();
            FakeNetwork.Wait(() => _h.Value(p, "modulesSummary") == "1 módulo(s), 1 online");
            // The daily check is scheduled once the driver runs.
            Assert.True(_h.Platform.Scheduler.IsRunning("dailyCheck"));
            // Network A shows a number once the module is on it; B, with no module, shows as
            // unused.
            Assert.StartsWith("Número ", _h.Value(p, "zbNetA"));
            Assert.Equal("Não usada", _h.Value(p, "zbNetB"));

            _h.Run(p, "search");
            Assert.Equal("Procurando módulos na rede...", _h.Value(p, "statusText"));
            // With a single module neither network has anything to reconnect; each rejoin reports
            // that through statusText rather than failing.
            _h.Run(p, "rejoinA");
            Assert.Equal("Rede A sem membros IP para reconectar", _h.Value(p, "statusText"));
            _h.Run(p, "rejoinB");
            Assert.Equal("Rede B sem coordenador: nada a reconectar", _h.Value(p, "statusText"));

            // Switching language raises the label properties again, seen in Changes, and rebuilds
            // the summary text.
            _h.Configure("language", "English");
            Assert.True(Changed(p + ".lblDailyCheck=Daily check at 6:00"));
            Assert.Equal("1 module(s), 1 online", _h.Value(p, "modulesSummary"));
        }

        [Fact]
        public void ModuleEntityCommandsReachTheModuleAndInputsRaiseEvents()
        {
            var m = _h.StartWithModule();
            // The simulated module's arrays are zero-based, so input 2 is index 1 and output 3 is
            // index 2; the wait checks the codes 1, 1 and 2 the module stores for these three
            // settings.
            _h.Run("module1", "setIn2Type", "Interruptor");
            _h.Run("module1", "setOut3Init", "Ligado");
            _h.Run("module1", "setAnalogType", "TemperaturaNtc");
            _h.Run("module1", "setTempOffset", -2.0);
            FakeNetwork.Wait(() => m.InputTypes[1] == 1 && m.OutputInit[2] == 1 && m.AnalogType == 2);
            // The shown temperature includes the -2 offset.
            FakeNetwork.Wait(() => _h.Value("module1", "sensorText").StartsWith("Temperatura: 19 °C"));
            Assert.Equal("True", _h.Value("module1", "isTemperature"));

            // A press on input 1 raises input1Click and SetInput on input 2 raises input2Open;
            // input 1's label then reflects its click type.
            m.Press(1, false);
            m.SetInput(2, true);
            FakeNetwork.Wait(() => { lock (_h.Events) return _h.Events.Contains("module1.input1Click") && _h.Events.Contains("module1.input2Open"); });
            Assert.Equal("Entrada 1 (clique)", _h.Value("module1", "in1Label"));

            // The default IO is written to module memory; slot 7 holding 08T08 shows it arrived.
            _h.Run("module1", "applyDefaultIo");
            Assert.Equal("Feito", _h.Value("module1", "actionStatus"));
            FakeNetwork.Wait(() => m.Memory[7] == "08T08");
            // After the reboot command the module first goes offline, then reconnects within 8 s
            // by itself.
            _h.Run("module1", "rebootModule");
            FakeNetwork.Wait(() => !_h.Platform.Controller.IsOnline(1));
            FakeNetwork.Wait(() => _h.Platform.Controller.IsOnline(1), 8000);
        }

        [Fact]
        public void RfCurtainIsPairedAndLearned()
        {
            var m = _h.StartWithModule("HM-RF", "127.0.0.5", "5566778899AA");
            // A new blind has no model yet, so it starts as a learned-code blind.
            _h.Run("module1", "addBlind");
            Assert.Contains("rfshade1-1", _h.DeviceIds);
            const string s = "rfshade1-1";
            Assert.Equal("True", _h.Value(s, "isLearned"));

            // A fixed model gets a generated code at once, and programMotor sends that code with
            // the :P suffix.
            _h.Run(s, "setRfModel", "Fixed 24-bit");
            Assert.Equal("True", _h.Value(s, "hasCode"));
            _h.Run(s, "programMotor");
            Assert.Equal("Comando de pareamento enviado", _h.Value(s, "actionStatus"));
            var code = _h.Platform.Controller.Blind(1, 1).Code;
            FakeNetwork.Wait(() => { lock (m.RfSent) return m.RfSent.Contains(code + ":P"); });
            // Travel time is shown rounded to whole seconds, 12.4 as 12.
            _h.Run(s, "setTravelSeconds", 12.4);
            Assert.Equal("12", _h.Value(s, "travelSeconds"));

            // Back on the generic model the close code is learned: the controller enters learning
            // mode, and pressing the remote at the module is retried until the simulated module
            // takes it.
            _h.Run(s, "setRfModel", HmRfModel.Generic);
            _h.Run(s, "learnClose");
            Assert.Equal("Aperte o botão fechar do controle perto do módulo", _h.Value(s, "actionStatus"));
            FakeNetwork.Wait(() => _h.Platform.Controller.Learning != null);
            FakeNetwork.Wait(() => m.PressRemote("C0FFEE"));
            FakeNetwork.Wait(() => _h.Value(s, "actionStatus") == "Código de fechar aprendido");
            // Close sends the learned code as received, and the tile shows Fechando.
            _h.Run(s, "close");
            FakeNetwork.Wait(() => { lock (m.RfSent) return m.RfSent.Contains("C0FFEE"); });
            Assert.Equal("Fechando", _h.Value(s, "tileStatus"));
        }

        [Fact]
        public void RelayCurtainDrivesAndFollowsThePair()
        {
            var m = _h.StartWithModule();
            // Pair 2 is outputs 3 and 4, so open sets level index 2 to 100 and index 3 to 0.
            _h.Run("module1", "setPair2Mode", "Blind");
            const string s = "relayshade1-2";
            Assert.Equal("Saída 3 abre, saída 4 fecha", _h.Value(s, "actionStatus"));
            _h.Run(s, "setTravelSeconds", 5.0);
            _h.Run(s, "open");
            FakeNetwork.Wait(() => m.Levels[2] == 100 && m.Levels[3] == 0);
            Assert.Equal("icShadesOpen", _h.Value(s, "tileIcon"));
            // isOpen turns true only after the 5 s travel time.
            FakeNetwork.Wait(() => _h.Value(s, "isOpen") == "True", 8000);

            // The relays moved at the module follow on the entity.
            Thread.Sleep(3100);
            // The close goes to the controller rather than to the entity, and the entity still
            // reports Fechando.
            _h.Platform.Controller.RelayBlindCommand(1, 2, RfAction.Close);
            FakeNetwork.Wait(() => _h.Value(s, "tileStatus") == "Fechando");
        }

        [Fact]
        public void ChildEntitiesFollowTheSystem()
        {
            var added = new System.Collections.Generic.List<(string, object)>();
            // Captures each device as it is added, to check the category and identity given to the
            // host.
            _h.Host.DeviceAdded += (id, d) => added.Add((id, d));
            _h.StartWithModule();
            // The Portuguese display text Cortina selects blind mode just as the key Blind does.
            _h.Run("module1", "setPair1Mode", "Cortina");
            var device = (PlatformManagedDevice)added.Single(a => a.Item1 == "relayshade1-1").Item2;
            // A shade entity gets the Shade category and its module's model; the module entity is
            // Other.
            Assert.Equal((DeviceUxCategory.Shade, "EvvoNia", "HM-8R"), (device.UxCategory, device.Manufacturer, device.Model));
            Assert.Equal(DeviceUxCategory.Other, ((PlatformManagedDevice)added.Single(a => a.Item1 == "module1").Item2).UxCategory);

            // Leaving blind mode removes the shade entity.
            _h.Run("module1", "setPair1Mode", "Duas luzes");
            Assert.DoesNotContain("relayshade1-1", _h.DeviceIds);
            // The first removeModule only arms a confirmation; the repeat removes the module and
            // leaves the platform entity.
            _h.Run("module1", "removeModule");
            Assert.Contains("module1", _h.DeviceIds);
            _h.Run("module1", "removeModule");
            Assert.Equal(new[] { HmPlatformDriver.PlatformId }, _h.DeviceIds);
        }

        [Fact]
        public void SystemSurvivesARestart()
        {
            _h.StartWithModule();
            _h.Run("module1", "setPair3Mode", "Blind");
            _h.Run("module1", "setIn4Type", "Sensor");
            // Disposing the host ends the driver; the new one reads the same data folder.
            _h.Host.Dispose();

            _h.Create();
            _h.Host.Start();
            // The module and shade entities come back from stored configuration, and the input
            // type set before the restart is kept.
            Assert.Equal(new[] { HmPlatformDriver.PlatformId, "module1", "relayshade1-3" }, _h.DeviceIds);
            Assert.Equal("Sensor", _h.Value("module1", "in4Type"));
        }
    }
}

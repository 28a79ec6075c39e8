/*
 * Exercises the licence client and its effect on the driver. TestLicense stands in for the
 * client's host, transport and scheduler at once: it records every requested URL and started timer
 * name and answers with whatever Answer returns. TestLicenseServer plays the same part over real
 * HTTP on a free loopback port. The first test drives the client's checks by hand and shows that
 * only a clear server answer moves the verdict. Both tests then go through DriverHarness to show
 * that driver commands stay blocked until the verdict is Ok, including after a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvvoNia.Crestron.Licensing;
using EvvoNia.HomeManager.CrestronDriver;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>The test's own licence pieces: a transport that answers as told, and a memory scheduler.</summary>
    internal sealed class TestLicense : ILicenseHost, ILicenseTransport, ILicenseScheduler
    {
        /// <summary>
        /// Names of started timers; Start only records them and never calls back, so a check runs
        /// only when a test calls it or the client starts.
        /// </summary>
        public readonly List<string> Timers = new List<string>();
        public readonly List<string> Urls = new List<string>();
        /// <summary>
        /// Read on every GetAsync, so a test can change the server's reply between checks.
        /// </summary>
        public Func<LicenseHttpResponse> Answer = () => new LicenseHttpResponse(200, "ok");

        public string Mac { get { return "00:11:22:33:44:55"; } }
        public string InstanceId { get { return "inst 1"; } }
        public string SystemVersion { get { return "2.0"; } }
        public string SystemType { get { return "teste"; } }
        public string ProjectName { get { return "casa"; } }

        public Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
        {
            Urls.Add(url);
            return Task.FromResult(Answer());
        }

        /// <summary>
        /// Stop removes one matching entry and IsRunning tests membership, so the list mirrors
        /// which named timers are active.
        /// </summary>
        public void Start(string name, TimeSpan interval, bool repeat, Action callback) { Timers.Add(name); }
        public void Stop(string name) { Timers.Remove(name); }
        public bool IsRunning(string name) { return Timers.Contains(name); }
        public DateTime UtcNow { get { return new DateTime(2026, 12, 15, 0, 0, 0, DateTimeKind.Utc); } }
        public void Dispose() { }

        /// <summary>
        /// The same object serves as host, transport and scheduler.
        /// </summary>
        public LicenseClient Client() { return new LicenseClient(this, this, this, "http://licenca.test/check", null); }

        /// <summary>A client the server answered Ok, as the tests that drive commands begin behind it.</summary>
        public static LicenseClient Ok()
        {
            var client = new TestLicense().Client();
            // Blocks until the check finishes with the default 200 "ok" reply, so the client is
            // returned already holding that verdict.
            client.CheckAsync(CancellationToken.None).Wait();
            return client;
        }
    }

    /// <summary>The test's own licence server over HTTP, answering what the test says.</summary>
    internal sealed class TestLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Volatile because the listening loop reads it on another thread while a test may change
        /// it.
        /// </summary>
        public volatile string Answer;

        public TestLicenseServer(string answer)
        {
            Answer = answer;
            // Binding to port 0 lets the OS pick a free port, which is read back and then released
            // for HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/check";
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        // Every request gets the current Answer, whatever its path or query.
                        // Closing the listener in Dispose makes this await throw, which ends the
                        // loop.
                        var c = await _listener.GetContextAsync();
                        var body = Encoding.ASCII.GetBytes(Answer);
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                    catch (Exception) { return; }
                }
            });
        }

        public string Url { get; private set; }
        public void Dispose() { _listener.Close(); }
    }

    [Collection("sockets")]
    public sealed class LicenseTests
    {
        [Fact]
        public void OnlyTheServersOkAllowsAndTheVerdictStands()
        {
            var t = new TestLicense();
            var client = t.Client();
            var changes = new List<LicenseVerdict>();
            client.VerdictChanged += changes.Add;
            Assert.Equal(LicenseVerdict.Unknown, client.Verdict);
            Assert.False(client.CommandsAllowed);

            // Start registers the named timer and runs a first check at once, which is why
            // commands are allowed straight after it.
            client.Start();
            Assert.Contains(LicenseClient.TimerName, t.Timers);
            Assert.True(client.CommandsAllowed);
            // The query is escaped: each colon in the MAC becomes %3A and the space in the
            // instance id becomes %20.
            Assert.Equal("http://licenca.test/check?mac=00%3A11%3A22%3A33%3A44%3A55&instance=inst%201&version=2.0&type=teste&project=casa", t.Urls[0]);

            // An unreachable or confused server changes nothing.
            t.Answer = () => throw new System.Net.Http.HttpRequestException("sem rede");
            // A thrown request error, a non-200 status and an unknown body all keep the previous
            // Ok verdict.
            Assert.Equal(LicenseVerdict.Ok, client.CheckAsync(CancellationToken.None).Result);
            t.Answer = () => new LicenseHttpResponse(500, "ok");
            Assert.Equal(LicenseVerdict.Ok, client.CheckAsync(CancellationToken.None).Result);
            t.Answer = () => new LicenseHttpResponse(200, "talvez");
            Assert.True(client.CheckAsync(CancellationToken.None).Result == LicenseVerdict.Ok && client.CommandsAllowed);

            t.Answer = () => new LicenseHttpResponse(200, "pending");
            Assert.Equal(LicenseVerdict.Pending, client.CheckAsync(CancellationToken.None).Result);
            Assert.False(client.CommandsAllowed);
            t.Answer = () => new LicenseHttpResponse(403, string.Empty);
            Assert.Equal(LicenseVerdict.Revoked, client.CheckAsync(CancellationToken.None).Result);
            // VerdictChanged fires only when the verdict differs, so the checks that kept Ok add
            // nothing after the first.
            Assert.Equal(new[] { LicenseVerdict.Ok, LicenseVerdict.Pending, LicenseVerdict.Revoked }, changes);

            // A restart knows nothing, whatever the driver's store holds, until its server answers.
            using (var h = new DriverHarness())
            {
                h.Host.Dispose();
                // A verdict written into the driver's store before the new driver is created must
                // be ignored: the verdict starts as Unknown anyway.
                File.WriteAllText(Path.Combine(h.Dir, "store.json"), "{\"license.verdict\":\"Ok\"}");
                h.Create();
                Assert.Equal(LicenseVerdict.Unknown, h.Platform.License.Verdict);
                h.Run(HmPlatformDriver.PlatformId, "search");
                Assert.Equal("comandos bloqueados (licença)", h.Value(HmPlatformDriver.PlatformId, "statusText"));
                h.Host.Start();
                FakeNetwork.Wait(() => h.Platform.License.CommandsAllowed);
            }
        }

        [Fact]
        public void DriverCommandsAreBlockedWhileTheLicenceIsNotOk()
        {
            using (var h = new DriverHarness("revoked"))
            {
                var received = new List<string>();
                // Keeps only module log lines containing "recebeu", under a lock because the log
                // is raised from network threads.
                h.Modules.Log += l => { if (l.Contains("recebeu")) lock (received) received.Add(l); };
                h.Host.Start();
                h.Modules.Start("127.0.0.2", "HM-8R", "AABBCC112233");
                FakeNetwork.Wait(() => h.Platform.License.Verdict == LicenseVerdict.Revoked && h.Host.Device("module1") != null, 8000);
                Assert.Equal("Revoked - comandos bloqueados (licença)", h.Value(HmPlatformDriver.PlatformId, "licenseState"));
                h.Run(HmPlatformDriver.PlatformId, "search");
                Assert.Equal("comandos bloqueados (licença)", h.Value(HmPlatformDriver.PlatformId, "statusText"));
                h.Run("module1", "setIn1Type", "Sensor");
                h.Run("module1", "applyDefaultIo");
                Assert.Equal("comandos bloqueados (licença)", h.Value("module1", "actionStatus"));
                // The blocked setIn1Type left input 1, at index 0, with its earlier type.
                Assert.Equal(Core.InputType.Pulsador, h.Platform.Controller.Module(1).Inputs[0]);
                // Gives any command that slipped through time to reach the simulated module before
                // asserting that none arrived.
                Thread.Sleep(300);
                Assert.Empty(received);

                h.Server.Answer = "ok";
                // checkLicense asks the server again, and the new "ok" answer lifts the block.
                h.Run(HmPlatformDriver.PlatformId, "checkLicense");
                Assert.Equal("Ok", h.Value(HmPlatformDriver.PlatformId, "licenseState"));
            }
        }
    }
}

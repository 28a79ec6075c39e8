using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// The licence check: asks the server with the host's identity, checks again periodically and
    /// tells its owner when the verdict changes. Only the server's Ok in this run allows commands:
    /// every start begins Unknown, and a server that does not answer changes nothing that was
    /// known in this run.
    /// </summary>
    /// <remarks>
    /// The server answers a GET with the identity in the query: HTTP 200 with "ok", "pending" or
    /// "revoked", or 401/403 for a refusal. Any other answer is no answer.
    /// </remarks>
    public sealed class LicenseClient : IDisposable
    {
        public const string TimerName = "license";
        public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        private readonly ILicenseHost _host;
        private readonly ILicenseTransport _transport;
        private readonly ILicenseScheduler _scheduler;
        private readonly string _serverUrl;
        private readonly Action<string> _log;
        private readonly object _lock = new object();
        private LicenseVerdict _verdict;

        public event Action<LicenseVerdict> VerdictChanged;

        public LicenseClient(ILicenseHost host, ILicenseTransport transport, ILicenseScheduler scheduler, string serverUrl, Action<string> log)
        {
            _host = host;
            _transport = transport;
            _scheduler = scheduler;
            _serverUrl = serverUrl ?? string.Empty;
            _log = log;
        }

        public LicenseVerdict Verdict { get { lock (_lock) return _verdict; } }

        public bool CommandsAllowed { get { return Verdict == LicenseVerdict.Ok; } }

        /// <summary>Checks now, then every CheckInterval.</summary>
        public void Start()
        {
            _scheduler.Start(TimerName, CheckInterval, true, () => { _ = CheckAsync(CancellationToken.None); });
            _ = CheckAsync(CancellationToken.None);
        }

        public async Task<LicenseVerdict> CheckAsync(CancellationToken token)
        {
            LicenseVerdict? answer;
            try { answer = Read(await _transport.GetAsync(Url(), token).ConfigureAwait(false)); }
            catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
            {
                Log("Servidor de licença indisponível: " + ex.Message);
                return Verdict;
            }
            if (answer == null)
            {
                Log("Servidor de licença sem resposta válida");
                return Verdict;
            }
            bool changed;
            lock (_lock)
            {
                changed = _verdict != answer.Value;
                _verdict = answer.Value;
            }
            Log("Licença: " + answer.Value);
            if (changed) VerdictChanged?.Invoke(answer.Value);
            return answer.Value;
        }

        private static LicenseVerdict? Read(LicenseHttpResponse response)
        {
            if (response == null) return null;
            if (response.StatusCode == 401 || response.StatusCode == 403) return LicenseVerdict.Revoked;
            if (response.StatusCode != 200) return null;
            switch (response.Body.Trim().ToLowerInvariant())
            {
                case "ok": return LicenseVerdict.Ok;
                case "pending": return LicenseVerdict.Pending;
                case "revoked": return LicenseVerdict.Revoked;
                default: return null;
            }
        }

        private string Url()
        {
            return _serverUrl + (_serverUrl.Contains("?") ? "&" : "?")
                + "mac=" + Uri.EscapeDataString(_host.Mac ?? string.Empty)
                + "&instance=" + Uri.EscapeDataString(_host.InstanceId ?? string.Empty)
                + "&version=" + Uri.EscapeDataString(_host.SystemVersion ?? string.Empty)
                + "&type=" + Uri.EscapeDataString(_host.SystemType ?? string.Empty)
                + "&project=" + Uri.EscapeDataString(_host.ProjectName ?? string.Empty);
        }

        private void Log(string message) { _log?.Invoke(message); }

        public void Dispose() { _scheduler.Stop(TimerName); }
    }
}

// Stand-in for the licence server (a sign-in service that is not rebuilt here): a small local
// HTTP server that refuses every check.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace EvvoNia.HomeManager.Host
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LicenseServerStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/license";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = ServeAsync();
        }

        public string Url { get; private set; }

        /// <summary>Every request, whatever it asks, is refused.</summary>
        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = Encoding.ASCII.GetBytes("revoked");
                context.Response.StatusCode = 403;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { _listener.Close(); }
    }
}

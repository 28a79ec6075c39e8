/*
 * Opens TCP streams, a UDP broadcast channel and ARP lookups for the core code, using the
 * machine's own sockets and its Linux ARP table. ConnectAsync links the caller's token with a
 * timer, so an expired timeout surfaces as TimeoutException while the caller's own cancellation
 * stays an OperationCanceledException. OpenUdp reads two environment variables for the bind and
 * broadcast addresses and hands them to UdpChannel. UdpChannel starts receiving as soon as it is
 * built and raises Received for each datagram until Dispose cancels the loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.HomeManager.Core
{
    // ============================================================
    //  Sockets
    // ============================================================
    /// <summary>
    ///  The modules reached through the machine's sockets. HM_BIND_ADDRESS gives the local address
    ///  of the discovery socket (default: any) and HM_BROADCAST_ADDRESS where discovery datagrams
    ///  go (default 255.255.255.255).
    /// </summary>
    public sealed class HmSocketNetwork : IHmNetwork
    {
        /// <summary>
        /// The socket belongs to this method until the NetworkStream takes it over; on any failure,
        /// including the timeout, it is disposed before the exception goes on.
        /// </summary>
        public async Task<Stream> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken token)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The linked source fires on whichever comes first, the caller's token or the
                    // timer, so one await covers both.
                    cts.CancelAfter(timeout);
                    // A cancellation while the caller's token is still clear can only come from
                    // the timer, so only that case becomes a TimeoutException; the caller's own
                    // cancellation propagates unchanged.
                    try { await socket.ConnectAsync(host, port, cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        throw new TimeoutException("tempo esgotado ao conectar");
                    }
                }
                // With ownsSocket true, disposing the returned stream also closes the socket, so
                // the caller disposes only the stream.
                return new NetworkStream(socket, true);
            }
            catch
            {
                // Reached on timeout, cancellation or a connect error, so a failed attempt never
                // leaves the socket open.
                socket.Dispose();
                throw;
            }
        }

        public IHmUdpChannel OpenUdp(int port)
        {
            // Each call builds a new channel bound to the port, and the environment is read on
            // every call, so a changed variable applies to the next channel.
            return new UdpChannel(Address("HM_BIND_ADDRESS", IPAddress.Any), Address("HM_BROADCAST_ADDRESS", IPAddress.Broadcast), port);
        }

        /// <summary>The MAC of the address in the system's ARP table, as AA:BB:CC:DD:EE:FF; empty when there is none.</summary>
        public string LookupMac(string ip)
        {
            // The header row is skipped and columns are split on runs of spaces, so p[0] is the IP
            // and p[3] the hardware address. The first row whose IP text matches exactly and whose
            // address is not all zeros wins, upper-cased. An unreadable or missing file gives
            // empty, since FileNotFoundException is an IOException.
            try
            {
                // IP address, HW type, Flags, HW address, Mask, Device
                foreach (var line in File.ReadLines("/proc/net/arp").Skip(1))
                {
                    var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4 && p[0] == ip && p[3] != "00:00:00:00:00:00") return p[3].ToUpperInvariant();
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return string.Empty;
        }

        private static IPAddress Address(string setting, IPAddress fallback)
        {
            IPAddress address;
            return IPAddress.TryParse(Environment.GetEnvironmentVariable(setting) ?? string.Empty, out address) ? address : fallback;
        }

        private sealed class UdpChannel : IHmUdpChannel
        {
            private readonly UdpClient _client;
            private readonly IPEndPoint _target;
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();

            public event Action<string, string> Received;

            public UdpChannel(IPAddress bind, IPAddress broadcast, int port)
            {
                // An IPv4 socket, matching the IPv4 defaults Any and Broadcast.
                _client = new UdpClient(AddressFamily.InterNetwork);
                _client.EnableBroadcast = true;
                // Binding to the same port that datagrams are sent to lets the channel hear
                // broadcasts and replies on that port; if the port is taken, Bind throws and the
                // constructor fails.
                _client.Client.Bind(new IPEndPoint(bind, port));
                _target = new IPEndPoint(broadcast, port);
                // The receive task is discarded and runs until Dispose; a datagram that arrives
                // before any handler subscribes finds Received null and is dropped.
                _ = ReceiveAsync();
            }

            public void Broadcast(string text)
            {
                // Encoding is left to HmProtocol, and the whole text goes out as one datagram to
                // the broadcast endpoint.
                var bytes = HmProtocol.ToBytes(text);
                _client.Send(bytes, bytes.Length, _target);
            }

            private async Task ReceiveAsync()
            {
                while (!_cts.IsCancellationRequested)
                {
                    UdpReceiveResult result;
                    // Cancellation or disposal ends the loop quietly, while a SocketException only
                    // moves on to the next receive.
                    try { result = await _client.ReceiveAsync(_cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    catch (ObjectDisposedException) { return; }
                    catch (SocketException) { continue; }
                    // Handlers get the decoded text and the sender's IP as a string; they run on
                    // the receive loop, so a slow handler delays the next read.
                    try { Received?.Invoke(HmProtocol.FromBytes(result.Buffer, 0, result.Buffer.Length), result.RemoteEndPoint.Address.ToString()); }
                    catch { /* a failing handler does not stop the channel */ }
                }
            }

            public void Dispose()
            {
                // Cancelling first ends a pending receive with OperationCanceledException, and
                // disposing the client ends it with ObjectDisposedException; either way the loop
                // returns.
                _cts.Cancel();
                _client.Dispose();
            }
        }
    }
}

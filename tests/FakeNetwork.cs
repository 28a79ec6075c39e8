/*
 * Replaces the real network for controller tests: FakeNetwork hands out FakeModule objects by IP,
 * each connection is a FakeStream whose written bytes become command lines at the module and whose
 * reads return lines the module says, and FakeUdp records broadcasts and delivers announcements on
 * demand. A FakeModule can answer commands through Reply, refuse connections or drop the current
 * one. Wait polls a condition so tests can wait on the controller's background work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>In-memory IHmNetwork: modules by IP, each connection a pair of channels.</summary>
    public sealed class FakeNetwork : IHmNetwork
    {
        /// <summary>
        /// Keyed by IP and guarded by a lock in Module and ConnectAsync; Macs has no lock.
        /// </summary>
        public readonly Dictionary<string, FakeModule> Modules = new Dictionary<string, FakeModule>();
        public readonly Dictionary<string, string> Macs = new Dictionary<string, string>();
        public FakeUdp Udp;

        public FakeModule Module(string ip)
        {
            lock (Modules)
            {
                // Created on first use, so a test can set Reply or Refuse before the controller
                // connects.
                if (!Modules.TryGetValue(ip, out var m)) Modules[ip] = m = new FakeModule();
                return m;
            }
        }

        /// <summary>
        /// Timeout and token are not used; an unknown or refusing host gives a faulted task with
        /// IOException instead of a stream.
        /// </summary>
        public Task<Stream> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken token)
        {
            FakeModule m;
            lock (Modules) Modules.TryGetValue(host, out m);
            if (m == null || m.Refuse) return Task.FromException<Stream>(new IOException("recusado: " + host));
            return Task.FromResult<Stream>(m.Accept());
        }

        /// <summary>
        /// Each open replaces Udp, so tests see the latest channel.
        /// </summary>
        public IHmUdpChannel OpenUdp(int port) { return Udp = new FakeUdp(); }

        /// <summary>
        /// An unknown address gives an empty string.
        /// </summary>
        public string LookupMac(string ip) { return Macs.TryGetValue(ip, out var mac) ? mac : string.Empty; }

        /// <summary>
        /// Polls every 10 ms; the condition is tested before the deadline, so one met at the last
        /// poll still passes, and a miss throws TimeoutException.
        /// </summary>
        public static void Wait(Func<bool> condition, int milliseconds = 4000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condição não atendida");
                Thread.Sleep(10);
            }
        }
    }

    public sealed class FakeUdp : IHmUdpChannel
    {
        public readonly List<string> Sent = new List<string>();
        /// <summary>
        /// Raised synchronously by Announce on the caller's thread, as if the text came from ip.
        /// </summary>
        public event Action<string, string> Received;
        public void Broadcast(string text) { lock (Sent) Sent.Add(text); }
        public void Announce(string text, string ip) { Received?.Invoke(text, ip); }
        public void Dispose() { }
    }

    /// <summary>The module side: every command line received, and lines sent back on the open connection.</summary>
    public sealed class FakeModule
    {
        private readonly List<string> _commands = new List<string>();
        private FakeStream _current;
        /// <summary>
        /// Refuse makes ConnectAsync fail; Connections counts accepted connections and is
        /// incremented atomically.
        /// </summary>
        public bool Refuse;
        public int Connections;
        /// <summary>
        /// Called with each command line; a non-null result is said back on the current connection.
        /// </summary>
        public Func<string, string> Reply = delegate { return null; };

        public string[] Commands { get { lock (_commands) return _commands.ToArray(); } }
        public bool Connected { get { var c = _current; return c != null && !c.Closed; } }

        /// <summary>
        /// Each accept replaces _current, so Say and Drop reach only the newest connection.
        /// </summary>
        internal FakeStream Accept()
        {
            Interlocked.Increment(ref Connections);
            return _current = new FakeStream(this);
        }

        internal void OnCommand(string line)
        {
            // The leading "#" of a framed command is removed before recording.
            var command = line.TrimStart('#');
            lock (_commands) _commands.Add(command);
            var reply = Reply(command);
            if (reply != null) Say(reply);
        }

        /// <summary>
        /// Adds CR LF to each line; with no connection yet nothing is sent.
        /// </summary>
        public void Say(string line) { _current?.Push(line + "\r\n"); }
        /// <summary>
        /// Completes the channel, so the reader gets end of stream once pending data is read.
        /// </summary>
        public void Drop() { _current?.Push(null); }
        public void Clear() { lock (_commands) _commands.Clear(); }
        public bool Got(string command) { return Commands.Contains(command); }
        /// <summary>The commands received that start with one of the prefixes, in order.</summary>
        public string[] Only(params string[] prefixes) { return Commands.Where(c => prefixes.Any(c.StartsWith)).ToArray(); }
    }

    /// <summary>
    /// Reads come from an unbounded channel of byte chunks; writes go through a line splitter that
    /// hands each complete line to the module.
    /// </summary>
    internal sealed class FakeStream : Stream
    {
        private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>();
        private readonly FakeModule _module;
        private readonly StringBuilder _line = new StringBuilder();
        /// <summary>
        /// The chunk being read and the position in it, since one chunk may be returned over
        /// several reads.
        /// </summary>
        private byte[] _pending = new byte[0];
        private int _offset;
        public bool Closed;

        public FakeStream(FakeModule module) { _module = module; }

        public void Push(string text)
        {
            if (text == null) _incoming.Writer.TryComplete();
            else _incoming.Writer.TryWrite(Encoding.ASCII.GetBytes(text));
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            // Waits for the next chunk only when the current one is used up; a completed and empty
            // channel throws ChannelClosedException, returned as 0 bytes for end of stream, while
            // cancellation passes its exception on.
            if (_offset >= _pending.Length)
            {
                try { _pending = await _incoming.Reader.ReadAsync(token); }
                catch (ChannelClosedException) { return 0; }
                _offset = 0;
            }
            // Example: a 12-byte line read with count 8 returns 8 bytes, then the remaining 4 on
            // the next read.
            var n = Math.Min(count, _pending.Length - _offset);
            Array.Copy(_pending, _offset, buffer, offset, n);
            _offset += n;
            return n;
        }

        /// <summary>
        /// Blocks the caller on the async path.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A command may arrive over several writes; the partial line waits in _line for its
            // newline, and a trailing CR is dropped.
            foreach (var c in Encoding.ASCII.GetString(buffer, offset, count))
            {
                if (c == '\n') { _module.OnCommand(_line.ToString().TrimEnd('\r')); _line.Clear(); }
                else _line.Append(c);
            }
        }

        /// <summary>
        /// Sets Closed, which FakeModule.Connected reads.
        /// </summary>
        protected override void Dispose(bool disposing) { Closed = true; base.Dispose(disposing); }

        public override void Flush() { }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}

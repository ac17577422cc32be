/*
 * Tests CsiClient against a loopback listener that stands in for the server. xUnit builds a new
 * instance for each test, so every test starts with a fresh client already connected to its own
 * accepted peer, and Dispose closes both. The client's events feed blocking collections and a byte
 * buffer. Each test then has the peer write or close and waits on those collections with a
 * timeout, so a missing event fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TestCsi.Tests
{
    public class CsiClientTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back from LocalEndpoint wherever
        /// a test connects.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly CsiClient _client = new CsiClient();
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();
        /// <summary>
        /// Collects every byte that DataReceived reports. It is locked in the handler and again
        /// where the test reads it.
        /// </summary>
        private readonly MemoryStream _raw = new MemoryStream();
        private readonly BlockingCollection<string> _disconnects = new BlockingCollection<string>();
        private readonly TcpClient _peer;

        public CsiClientTests()
        {
            _listener.Start();
            _client.MessageReceived += m => _messages.Add(m);
            _client.DataReceived += b => { lock (_raw) _raw.Write(b, 0, b.Length); };
            _client.Disconnected += r => _disconnects.Add(r);
            // The handlers are attached before Connect, so anything that arrives right after
            // connecting is not lost.
            _client.Connect("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port, 2000);
            // The client's connection is already waiting in the listener's backlog, so this accept
            // returns at once.
            _peer = _listener.AcceptTcpClient();
        }

        public void Dispose()
        {
            _client.Dispose();
            _peer.Dispose();
            _listener.Stop();
        }

        private void PeerWrites(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            _peer.GetStream().Write(bytes, 0, bytes.Length);
        }

        private string NextMessage()
        {
            string message;
            Assert.True(_messages.TryTake(out message, 3000), "no message received");
            return message;
        }

        [Fact]
        public void SendAddsFramingOnce()
        {
            _client.Send("VERSION");
            _client.Send("!ZINFO,ZON1\r");
            string expected = "!VERSION\r!ZINFO,ZON1\r";
            var received = new StringBuilder();
            var buffer = new byte[64];
            _peer.GetStream().ReadTimeout = 3000;
            // TCP may split or join the two sends, so the test reads until the expected length is
            // reached. The 3 s ReadTimeout turns missing bytes into an IOException.
            while (received.Length < expected.Length)
                received.Append(Encoding.ASCII.GetString(buffer, 0, _peer.GetStream().Read(buffer, 0, buffer.Length)));
            // "VERSION" gained both "!" and a CR, while the already framed "!ZINFO,ZON1\r" passed
            // through unchanged.
            Assert.Equal(expected, received.ToString());
        }

        [Fact]
        public void ReceivedBytesBecomeLinesAtEachCr()
        {
            // LF and the empty lines between the bare CRs raise no message, while DataReceived
            // still gets every byte, LF included.
            PeerWrites("*VERSION,MAJ2,MIN0\r*OK\r\n\r\r*ZINFO,ZON1\r");
            Assert.Equal("*VERSION,MAJ2,MIN0", NextMessage());
            Assert.Equal("*OK", NextMessage());
            Assert.Equal("*ZINFO,ZON1", NextMessage());
            lock (_raw)
                Assert.Equal("*VERSION,MAJ2,MIN0\r*OK\r\n\r\r*ZINFO,ZON1\r", Encoding.ASCII.GetString(_raw.ToArray()));

            // A line with no CR is raised once nothing more arrives within the read timeout.
            PeerWrites("*PARTIAL");
            Assert.Equal("(no CR) *PARTIAL", NextMessage());
        }

        [Fact]
        public void PeerCloseRaisesDisconnectedOnceButLocalDisconnectDoesNot()
        {
            // When the peer closes, the client's read ends. The test expects a Disconnected
            // reason, IsConnected false, and an IOException from Send.
            _peer.Close();
            string reason;
            Assert.True(_disconnects.TryTake(out reason, 3000), "Disconnected was not raised");
            Assert.Equal("connection closed by the server", reason);
            Assert.False(_client.IsConnected);
            Assert.Throws<IOException>(() => _client.Send("VERSION"));

            _client.Connect("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port, 2000);
            using (_listener.AcceptTcpClient())
            {
                Assert.True(_client.IsConnected);
                // A Disconnect asked for by the caller must not raise Disconnected, and the 1 s
                // wait checks that nothing arrives.
                _client.Disconnect();
                Assert.False(_client.IsConnected);
                Assert.False(_disconnects.TryTake(out reason, 1000), "Disconnected was raised again: " + reason);
            }
        }

        [Fact]
        public void ConnectAgainKeepsTheNewConnectionAlive()
        {
            // An old reader that wakes after the new Connect must not take the new connection down;
            // the reconnect is repeated because that wake-up order is up to the scheduler.
            TcpClient latest = null;
            for (int i = 0; i < 5; i++)
            {
                _client.Connect("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port, 2000);
                // The previous peer is closed only after the next Connect, so its old reader sees
                // the close while a newer connection is live.
                if (latest != null) latest.Dispose();
                latest = _listener.AcceptTcpClient();
            }
            string reason;
            Assert.False(_disconnects.TryTake(out reason, 1500), "Disconnected was raised: " + reason);
            Assert.True(_client.IsConnected);
            byte[] bytes = Encoding.ASCII.GetBytes("*OK\r");
            latest.GetStream().Write(bytes, 0, bytes.Length);
            Assert.Equal("*OK", NextMessage());
            latest.Dispose();
        }

        [Fact]
        public void ConnectWhereNothingListensGivesAReadableError()
        {
            int port = TesterRun.FreePort();
            var client = new CsiClient();
            IOException ex = Assert.Throws<IOException>(() => client.Connect("127.0.0.1", port, 2000));
            // Only the start of the message is fixed; the text inside the parenthesis is left
            // open.
            Assert.StartsWith("Could not connect to 127.0.0.1:" + port + " (", ex.Message);
        }
    }
}

using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TestCsi
{
    /// <summary>
    /// A minimal CSI client: a TCP socket with a background reader that
    /// assembles CR-delimited lines from the received stream.
    /// </summary>
    public class CsiClient : IDisposable
    {
        private TcpClient _tcp;
        private NetworkStream _stream;
        private Thread _reader;
        private volatile bool _closing;
        private readonly object _sendLock = new object();

        /// <summary>Raised for every non-empty line received.</summary>
        public event Action<string> MessageReceived;

        /// <summary>Raised when the connection is lost for any reason, with a short explanation.</summary>
        public event Action<string> Disconnected;

        /// <summary>Raised with every chunk of bytes exactly as received, before line assembly.</summary>
        public event Action<byte[]> DataReceived;

        /// <summary>Running count of bytes received on this connection.</summary>
        public long TotalBytesReceived;

        public string Host { get; private set; }
        public int Port { get; private set; }

        public bool IsConnected
        {
            get { return _tcp != null && _tcp.Connected && !_closing; }
        }

        /// <summary>
        /// Connects and starts the reader. Throws with a readable message if the
        /// connection cannot be made.
        /// </summary>
        public void Connect(string host, int port, int timeoutMs)
        {
            // Closes any earlier connection first, so a repeated Connect never leaves an old
            // socket or reader behind the new fields.
            Disconnect();
            Host = host;
            Port = port;
            _closing = false;

            _tcp = new TcpClient();
            // Commands are short lines, so Nagle batching is turned off to send each one at once.
            _tcp.NoDelay = true;

            try
            {
                // The connect runs asynchronously and is waited on, so a bad address fails after
                // timeoutMs instead of blocking for the system connect timeout.
                IAsyncResult ar = _tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    _tcp.Close();
                    throw new IOException(string.Format(
                        "Timed out connecting to {0}:{1}. Check the address, and that the server is running.",
                        host, port));
                }
                // Completes the attempt and rethrows a refused or unreachable connection as a
                // SocketException, which is caught below.
                _tcp.EndConnect(ar);
            }
            catch (SocketException ex)
            {
                _tcp.Close();
                throw new IOException(string.Format(
                    "Could not connect to {0}:{1} ({2}). ", host, port, ex.Message) +
                    "On the server, enable the serial interface over Telnet (CSIEnable=true, CSISerialDeviceType=Telnet) " +
                    "and make sure no other client is using it (the server accepts one client at a time).");
            }

            _stream = _tcp.GetStream();

            // A background thread does not keep the process alive if Disconnect is never called.
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "CsiReader" };
            _reader.Start();
        }

        /// <summary>Sends one command line, adding the leading '!' and trailing CR if needed.</summary>
        public void Send(string command)
        {
            if (!IsConnected)
                throw new IOException("Not connected.");

            // Framing that is already present is left as it is, so "VERSION" and "!VERSION\r" send
            // the same bytes.
            if (!command.StartsWith("!"))
                command = "!" + command;
            if (!command.EndsWith("\r"))
                command = command + "\r";

            // Characters outside ASCII are sent as '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(command);
            // Keeps the bytes of two commands sent from different threads from interleaving.
            lock (_sendLock)
            {
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        private void ReadLoop()
        {
            var line = new StringBuilder();
            var buffer = new byte[1024];
            string reason = "connection closed by the server";
            // The stream is kept, so a reader still running after a new Connect never reads the
            // new one.
            NetworkStream stream = _stream;

            try
            {
                // The short timeout lets the loop re-check _closing and flush a partial line after
                // half a second without data.
                stream.ReadTimeout = 500;
                while (!_closing)
                {
                    int n;
                    try
                    {
                        n = stream.Read(buffer, 0, buffer.Length);
                    }
                    catch (IOException ioEx)
                    {
                        // A read timeout just means nothing arrived; any partial line is flushed.
                        var se = ioEx.InnerException as SocketException;
                        if (se != null && se.SocketErrorCode == SocketError.TimedOut)
                        {
                            if (line.Length > 0)
                            {
                                RaiseMessage("(no CR) " + line);
                                line.Clear();
                            }
                            continue;
                        }
                        throw;
                    }

                    // A zero-byte read means the server closed the connection cleanly.
                    if (n <= 0)
                        break;   // closed by the other end

                    TotalBytesReceived += n;

                    var raw = DataReceived;
                    if (raw != null)
                    {
                        // A copy is passed because the next Read overwrites the buffer.
                        byte[] chunk = new byte[n];
                        Array.Copy(buffer, chunk, n);
                        raw(chunk);
                    }

                    for (int i = 0; i < n; i++)
                    {
                        // Each byte becomes one char with the same code; there is no multi-byte
                        // decoding.
                        char c = (char)buffer[i];
                        // Only CR ends a line. LF is dropped, so CRLF gives one line, and
                        // consecutive CRs produce no empty messages.
                        if (c == '\r')
                        {
                            if (line.Length > 0)
                            {
                                RaiseMessage(line.ToString());
                                line.Clear();
                            }
                        }
                        else if (c != '\n')
                        {
                            line.Append(c);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After a local Disconnect the exception comes from closing the stream, so it is
                // not reported.
                if (!_closing)
                    reason = ex.Message;
            }

            // Disconnected is raised at most once, and only when the loss was not requested
            // locally and the connection is still the current one.
            if (!_closing && stream == _stream)
            {
                _closing = true;
                var d = Disconnected;
                if (d != null) d(reason);
            }
        }

        private void RaiseMessage(string message)
        {
            var handler = MessageReceived;
            if (handler != null) handler(message);
        }

        public void Disconnect()
        {
            // Set before closing so the reader treats the resulting read failure as requested.
            _closing = true;
            try
            {
                if (_stream != null) _stream.Close();
                if (_tcp != null) _tcp.Close();
            }
            catch (Exception) { }
            _stream = null;
            _tcp = null;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}

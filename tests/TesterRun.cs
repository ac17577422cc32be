using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TestCsi.Stubs;
using Xunit.Sdk;

namespace TestCsi.Tests
{
    /// <summary>
    /// The built TestCsi run as a user runs it: lines typed on its standard input, and what it
    /// prints read back.
    /// </summary>
    internal sealed class TesterRun : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        // Where the next Expect starts looking.
        private int _seen;

        public TesterRun(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TestCsi.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            _process = Process.Start(info);
            // Prompts end without a newline, so the output is read as it comes, not by lines.
            new Thread(ReadOutput) { IsBackground = true }.Start();
        }

        // Starts a stand-in server on a free loopback port and returns the port.
        public static string StartServer()
        {
            var server = new CsiServer(0);
            server.Start();
            return server.Port.ToString();
        }

        // A loopback port on which nothing listens.
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void ReadOutput()
        {
            var buffer = new char[4096];
            int n;
            while ((n = _process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (_output)
                    _output.Append(buffer, 0, n);
            }
        }

        public void Type(params string[] lines)
        {
            foreach (string line in lines)
                _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for the text to be printed after what the last Expect matched, and returns what
        /// was printed in between.
        /// </summary>
        public string Expect(string text, int timeoutMs = 30000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                lock (_output)
                {
                    string all = _output.ToString();
                    int at = all.IndexOf(text, _seen, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        string between = all.Substring(_seen, at - _seen);
                        _seen = at + text.Length;
                        return between;
                    }
                    if (sw.ElapsedMilliseconds > timeoutMs)
                        throw new XunitException("Expected \"" + text + "\" after:\n" + all.Substring(_seen));
                }
                Thread.Sleep(20);
            }
        }

        public void EndInput()
        {
            _process.StandardInput.Close();
        }

        // Waits for the program to end by itself.
        public int ExitCode()
        {
            if (!_process.WaitForExit(10000))
                throw new XunitException("TestCsi did not end");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.Dispose();
        }
    }
}

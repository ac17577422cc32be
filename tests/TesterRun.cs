using System.Net;
using System.Net.Sockets;

namespace TestCsi.Tests
{
    internal static class TesterRun
    {
        // A loopback port on which nothing listens.
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

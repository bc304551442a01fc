using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TalteNo.Tests
{
    /// <summary>
    /// Runs stubs/ApiServer in the test process on a free loopback port, over a data folder the
    /// tests write; compiled into each test project that needs the stand-in.
    /// </summary>
    internal static class ApiServerOnLoopback
    {
        /// <summary>Starts the server and returns its port once it accepts connections.</summary>
        public static int Start(string dataDir, string cacheDir)
        {
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(cacheDir);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();

            new Thread(() => new ApiServer.Server(port, dataDir, new ApiServer.PackageBuilder(cacheDir)).Run())
            {
                IsBackground = true
            }.Start();

            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return port;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }

            throw new InvalidOperationException("ApiServer did not start.");
        }
    }
}

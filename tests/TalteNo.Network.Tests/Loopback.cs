/*
 * Runs an in-process HTTP server for tests. The constructor picks a free port, starts an
 * HttpListener on it and serves requests one by one on a background thread, passing each to the
 * handler and then closing its response. Dispose closes the listener, which ends that thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TalteNo.Network.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 and a free port that answers each request with the handler.
    /// </summary>
    public sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        public Loopback(Action<HttpListenerContext> handler)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once the listener is closed, and the thread then
                        // exits.
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    handler(context);
                    context.Response.Close();
                }
            }) {IsBackground = true}.Start();
        }

        public static int FreePort()
        {
            // Binding port 0 lets the operating system pick a free port, which is read back and
            // released.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint) tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

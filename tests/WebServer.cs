/*
 * Answers HTTP requests on a loopback port with the bytes stored in Files under the request path.
 * The constructor picks the port, starts the listener and starts a background thread. That thread
 * handles one request at a time until Dispose closes the listener. Tests fill Files directly or
 * through Put, and build URLs from Address.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace tests
{
    /// <summary>
    /// A small HTTP server on this machine that serves the content a test puts in Files, by path.
    /// </summary>
    public sealed class WebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Keys are paths such as "/a/b", matched without regard to case; the serving thread reads
        /// this while the test writes to it.
        /// </summary>
        public ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public WebServer()
        {
            // Binding port 0 makes the system pick a free port; the probe is then stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "http://localhost:" + port;
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Address { get; private set; }

        public void Put(string path, string text)
        {
            Files[path] = System.Text.Encoding.UTF8.GetBytes(text);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener; returning here ends the
                // thread.
                try { context = _listener.GetContext(); }
                catch { return; }
                byte[] body;
                // AbsolutePath leaves out the query, so "/x?y=1" finds the entry stored under
                // "/x".
                if (Files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing sends the response in both cases; an unknown path gets a 404 with an
                // empty body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

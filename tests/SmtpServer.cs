/*
 * Accepts SMTP connections on a loopback port the system picks and answers each command with a
 * fixed reply, serving one connection at a time on a background thread. The body lines sent after
 * DATA, up to a lone dot, are queued in Messages for tests to take with a timeout. Dispose stops
 * the listener, which ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace tests
{
    /// <summary>
    /// A minimal SMTP listener on this machine that keeps the text of each message it is sent.
    /// </summary>
    public sealed class SmtpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, read back through Port.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();

        public SmtpServer()
        {
            _listener.Start();
            // A background thread does not keep the test process alive once the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                // Accept throws once Dispose stops the listener, and the thread then returns.
                try { client = _listener.AcceptTcpClient(); }
                catch { return; }
                using (client)
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    writer.WriteLine("220 localhost");
                    var message = new StringBuilder();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string command = line.ToUpperInvariant();
                        // EHLO advertises AUTH LOGIN; the login exchange sends two prompts, reads
                        // and ignores one reply line after each, then accepts.
                        if (command.StartsWith("EHLO")) { writer.WriteLine("250-localhost"); writer.WriteLine("250 AUTH LOGIN"); }
                        else if (command.StartsWith("AUTH LOGIN")) { writer.WriteLine("334 VXNlcm5hbWU6"); reader.ReadLine(); writer.WriteLine("334 UGFzc3dvcmQ6"); reader.ReadLine(); writer.WriteLine("235 ok"); }
                        else if (command == "DATA")
                        {
                            writer.WriteLine("354 go on");
                            while ((line = reader.ReadLine()) != null && line != ".") message.AppendLine(line);
                            writer.WriteLine("250 queued");
                            Messages.Add(message.ToString());
                        }
                        else if (command == "QUIT") { writer.WriteLine("221 bye"); break; }
                        else writer.WriteLine("250 ok");
                    }
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}

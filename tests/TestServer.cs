/*
 * Test helper: a small HTTPS file server on 127.0.0.1 with the self-signed certificate in
 * server.pfx, answering GET for the paths in Files (404 otherwise), one request per connection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using PrilaLio.Launcher.Core;

namespace PrilaLio.Launcher.Tests
{
    /// <summary>
    /// Tests add or remove entries in Files at any time, and each request reads it on its own task.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Loaded from the test output folder with an empty password.
        /// </summary>
        public static readonly X509Certificate2 Certificate =
            new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pfx"), "");
        /// <summary>
        /// Tests pass this pin in the launcher configuration so the self-signed certificate is
        /// accepted.
        /// </summary>
        public static readonly string Pin = CertificatePins.PinOf(Certificate);

        /// <summary>
        /// Port 0 lets the system pick a free port, which Base reads back.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// A concurrent dictionary, because tests change it while serving tasks read it.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();

        public TestServer()
        {
            _listener.Start();
            Task.Run(Loop);
        }

        /// <summary>
        /// The key for Files is the text after this base URL.
        /// </summary>
        public string Base { get { return "https://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/"; } }

        private async Task Loop()
        {
            while (true)
            {
                TcpClient client;
                // AcceptTcpClientAsync throws once Dispose stops the listener, which ends the
                // loop.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                // Each connection is served on its own task so that a slow client does not block
                // accepting.
                var _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    // A client that rejects the certificate makes this throw, and the catch below
                    // drops the connection.
                    ssl.AuthenticateAsServer(Certificate);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    // From a request line such as "GET /manifest.json HTTP/1.1", the second token
                    // without its leading slash is the key.
                    string path = reader.ReadLine().Split(' ')[1].TrimStart('/');
                    // Reads the headers up to the blank line and discards them.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    byte[] body;
                    bool found = Files.TryGetValue(path, out body);
                    // A missing path answers 404 with an empty body.
                    body = body ?? new byte[0];
                    // Connection: close tells the client not to reuse the connection, since one
                    // request is answered per connection.
                    byte[] head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                        + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(body, 0, body.Length);
                }
            }
            catch (Exception) { }
        }

        public void Dispose() { _listener.Stop(); }
    }
}

/*
 * A minimal HTTPS server on loopback for the launcher tests. The constructor creates a self-signed
 * certificate with the openssl command-line tool, makes the process accept any server certificate,
 * starts a listener on a free port and hands connections to a background accept loop. Each
 * connection is served on the thread pool: the server reads the request path, looks it up in
 * Files, and replies 200 with the stored bytes or 404 with an empty body, then closes. Temp gives
 * each test its own directories and a fresh launcher cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaLio.Tests
{
    // Servidor HTTPS mínimo do teste: GET de arquivos em memória, com certificado do openssl.
    internal sealed class TlsServer : IDisposable
    {
        /// <summary>
        /// Keys are request paths without the leading slash, such as "feed.txt" or a
        /// Manifest.BlobPath value; lookups lock on the dictionary.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Base reads back from LocalEndpoint after
        /// Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 cert;

        public TlsServer()
        {
            string dir = Temp.Dir();
            Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -keyout k.pem -out c.pem");
            Openssl(dir, "pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            cert = new X509Certificate2(Path.Combine(dir, "c.pfx"), "x");
            // This is process-wide, so every HTTPS client in the test process accepts the
            // self-signed certificate.
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
            listener.Start();
            Thread t = new Thread(Loop);
            t.IsBackground = true;
            t.Start();
        }

        public string Base { get { return "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"; } }

        static void Openssl(string dir, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("openssl", args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            // Standard error is read to the end before WaitForExit, so a full pipe cannot stall
            // openssl.
            using (Process p = Process.Start(psi)) { p.StandardError.ReadToEnd(); p.WaitForExit(); }
        }

        void Loop()
        {
            while (true)
            {
                TcpClient c;
                // AcceptTcpClient throws once Dispose stops the listener, and that ends the loop.
                try { c = listener.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }

        void Serve(TcpClient c)
        {
            try
            {
                using (c)
                using (SslStream ssl = new SslStream(c.GetStream()))
                {
                    // TLS 1.2 only, with no client certificate and no revocation check.
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    StreamReader r = new StreamReader(ssl, Encoding.ASCII);
                    // The second token of a request line such as "GET /feed.txt HTTP/1.1" becomes
                    // "feed.txt".
                    string path = r.ReadLine().Split(' ')[1].TrimStart('/');
                    // Header lines are skipped up to the blank line; no request body is read.
                    while (r.ReadLine().Length > 0) { }
                    byte[] body;
                    lock (Files) Files.TryGetValue(path, out body);
                    string head = body != null ? "200 OK" : "404 Not Found";
                    body = body ?? new byte[0];
                    // Connection: close with an exact Content-Length lets the client know where
                    // the body ends; one request is served per connection.
                    byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + head + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(h);
                    ssl.Write(body);
                }
            }
            catch { }
        }

        public void Dispose() { listener.Stop(); }
    }

    internal static class Temp
    {
        public static string Dir()
        {
            // A unique directory under the system temp path, for example rallalio-test-<32 hex
            // digits>; nothing here removes it.
            string d = Path.Combine(Path.GetTempPath(), "rallalio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Cache do launcher numa pasta nova (LocalApplicationData vem de XDG_DATA_HOME no Mono).
        public static void NewCache()
        {
            // The variable is process-wide, so all later cache access uses this folder until the
            // next call.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir());
        }
    }
}

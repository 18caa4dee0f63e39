// Stand-in for Slack's Incoming Webhooks (hooks.slack.com/services/<team>/<bot>/<secret>), listening
// with TLS on 127.0.0.1 under a self-signed certificate for 127.0.0.1 (made with openssl on first use
// and kept in the folder). A POST to a webhook path whose body is a Slack message (JSON with text,
// blocks or attachments) is kept - in memory and as a .json file under <folder>/received - and
// answered 200 "ok", as Slack does; another path gets 404 "no_service", another body 400
// "invalid_payload". While Outages is above zero, a post is answered 503 instead (a Slack outage).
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
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SlackWebhookStandIn
{
    public sealed class WebhookServer : IDisposable
    {
        private static readonly Regex WebhookPath = new Regex(@"^/services/[A-Za-z0-9]+/[A-Za-z0-9]+/[A-Za-z0-9]+$");

        private readonly TcpListener _listener;
        private readonly X509Certificate2 _certificate;
        private readonly List<string> _received = new List<string>();
        private int _outages, _posts;

        public WebhookServer(int port, string folder)
        {
            _certificate = LoadOrCreateCertificate(folder);
            _listener = new TcpListener(IPAddress.Loopback, port);
            ReceivedFolder = Path.Combine(folder, "received");
        }

        public string BaseUrl => $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

        public string ReceivedFolder { get; }

        public X509Certificate2 Certificate => _certificate;

        /// <summary>How many of the next posts are answered 503.</summary>
        public int Outages
        {
            get => Volatile.Read(ref _outages);
            set => Volatile.Write(ref _outages, value);
        }

        /// <summary>Every post that reached a webhook path, answered or refused.</summary>
        public int Posts => Volatile.Read(ref _posts);

        /// <summary>The message bodies accepted so far, oldest first.</summary>
        public IReadOnlyList<string> Received
        {
            get { lock (_received) return _received.ToArray(); }
        }

        public void Start()
        {
            Directory.CreateDirectory(ReceivedFolder);
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "SlackWebhookServer" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch { }
        }

        private void Loop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var tls = new SslStream(client.GetStream(), false))
            {
                try
                {
                    tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    var (status, reason, body) = Handle(tls);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    // Each connection carries a single request and is then closed, as the
                    // Connection: close header tells the client. A real HTTPS endpoint can keep
                    // the connection open for further requests instead.
                    string head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/html\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    tls.Write(headBytes, 0, headBytes.Length);
                    tls.Write(bytes, 0, bytes.Length);
                    tls.Flush();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[slack stand-in] " + ex.Message);
                }
            }
        }

        private (int, string, string) Handle(Stream stream)
        {
            string requestLine = ReadLine(stream);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            string[] parts = (requestLine ?? "").Split(' ');
            string method = parts.Length > 0 ? parts[0] : "";
            string path = parts.Length > 1 ? parts[1].Split('?')[0] : "";

            if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }
            int length = headers.TryGetValue("Content-Length", out var len) ? int.Parse(len) : 0;
            var buffer = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(buffer, read, length - read);
                if (n <= 0) break;
                read += n;
            }
            string body = Encoding.UTF8.GetString(buffer);

            if (method != "POST" || !WebhookPath.IsMatch(path))
                return (404, "Not Found", "no_service");

            int post = Interlocked.Increment(ref _posts);
            int left;
            do { left = Outages; } while (left > 0 && Interlocked.CompareExchange(ref _outages, left - 1, left) != left);
            if (left > 0)
            {
                Console.WriteLine($"[slack stand-in] post {post} to {BaseUrl}{path.Substring(1)}: 503 (outage)");
                return (503, "Service Unavailable", "service_unavailable");
            }

            JObject message;
            try { message = JObject.Parse(body); }
            catch (Exception) { message = null; }
            if (message == null || (message["text"] == null && message["blocks"] == null && message["attachments"] == null))
                return (400, "Bad Request", "invalid_payload");

            lock (_received) _received.Add(body);
            string file = Path.Combine(ReceivedFolder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{post}.json");
            File.WriteAllText(file, message.ToString(), Encoding.UTF8);
            Console.WriteLine($"[slack stand-in] post {post} to {BaseUrl}{path.Substring(1)}: ok, kept as {Path.GetFileName(file)}");
            return (200, "OK", "ok");
        }

        private static string ReadLine(Stream stream)
        {
            var line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') line.Add((byte)b);
            return b < 0 && line.Count == 0 ? null : Encoding.ASCII.GetString(line.ToArray());
        }

        /// <summary>
        /// The certificate for 127.0.0.1 kept in the folder (webhook.crt and webhook.pfx), made
        /// with openssl the first time.
        /// </summary>
        public static X509Certificate2 LoadOrCreateCertificate(string folder)
        {
            Directory.CreateDirectory(folder);
            string pfx = Path.Combine(folder, "webhook.pfx"), crt = Path.Combine(folder, "webhook.crt"), key = Path.Combine(folder, "webhook.key");
            if (!File.Exists(pfx))
            {
                OpenSsl($"req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -keyout \"{key}\" -out \"{crt}\"");
                // The older PKCS#12 ciphers, which every runtime reads.
                OpenSsl($"pkcs12 -export -inkey \"{key}\" -in \"{crt}\" -out \"{pfx}\" -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                File.Delete(key);
            }
            return new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
        }

        private static string OpenSsl(string arguments)
        {
            var psi = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments.Split(' ')[0] + " failed: " + err);
                return output;
            }
        }

        /// <summary>
        /// Adds the certificate to this machine's trusted roots, so the https clients of every run
        /// here accept it: the X509 store, and under Mono also the hashed store its TLS stack reads
        /// (&lt;CommonApplicationData&gt;/.mono/new-certs/Trust/&lt;subject hash&gt;.&lt;n&gt;, as cert-sync lays it out).
        /// </summary>
        public static void Trust(X509Certificate2 certificate)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(certificate.RawData));
            }
            if (Type.GetType("Mono.Runtime") == null) return;

            string pem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(folder);
            string pemFile = Path.Combine(folder, "slack-webhook-stand-in.pem");
            File.WriteAllText(pemFile, pem.Replace("\r\n", "\n"));
            string hash = OpenSsl($"x509 -hash -noout -in \"{pemFile}\"").Trim();
            File.Delete(pemFile);
            // Certificates whose subjects hash alike take the suffixes .0, .1, ... in turn.
            pem = pem.Replace("\r\n", "\n");
            for (int n = 0; ; n++)
            {
                string file = Path.Combine(folder, hash + "." + n);
                if (File.Exists(file) && File.ReadAllText(file) != pem) continue;
                File.WriteAllText(file, pem);
                return;
            }
        }
    }
}

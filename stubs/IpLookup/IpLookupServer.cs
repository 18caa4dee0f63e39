// Stand-in for the public IP lookup services (api.ipify.org and the like, ip-api.com/json) and the
// HTTP connectivity check (msftconnecttest.com), listening on 127.0.0.1. A lookup service reports
// the caller's address as the internet sees it; every caller here comes from loopback, which
// IpDetector rejects, so the stand-in reports the public address it is given at start instead.
//   GET /json   {"status":"success","query":"<address>"}  (the ip-api.com form NetworkMonitor reads)
//   GET other   <address> as plain text, newline-ended     (what IpDetector reads; any 200 passes the connectivity check)
//   IpLookupStandIn.exe [port] [address]   (default 47840, 203.0.113.10)
using System;
using System.Net;
using System.Text;
using System.Threading;
using StandIns;

namespace IpLookupStandIn
{
    public sealed class IpLookupServer : IDisposable
    {
        private readonly LoopbackHttpServer _http;
        private readonly string _address;

        public IpLookupServer(int port, string address)
        {
            if (!IPAddress.TryParse(address, out _)) throw new ArgumentException("Not an IP address: " + address);
            _address = address;
            _http = new LoopbackHttpServer(port, "ip-lookup stand-in", Handle);
        }

        public string BaseUrl => _http.BaseUrl;

        public void Start() => _http.Start();

        public void Dispose() => _http.Dispose();

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                bool json = ctx.Request.Url.AbsolutePath.TrimEnd('/') == "/json";
                string body = json ? $"{{\"status\":\"success\",\"query\":\"{_address}\"}}" : _address + "\n";
                Console.WriteLine($"[ip-lookup stand-in] {ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} from {ctx.Request.RemoteEndPoint} -> {_address}");
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = json ? "application/json" : "text/plain";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ip-lookup stand-in] " + ex.Message);
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 47840;
            string address = args.Length > 1 ? args[1] : "203.0.113.10";
            using (var server = new IpLookupServer(port, address))
            {
                server.Start();
                Console.WriteLine($"[ip-lookup stand-in] listening on {server.BaseUrl}, reporting {address}; Ctrl+C stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}

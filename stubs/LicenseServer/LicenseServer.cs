// Stand-in for the licence server the app reaches through LicenseHttpClient (appSetting
// LicenseServerBaseUrl), listening on 127.0.0.1. It knows no licence at all, so it refuses every
// request the way the server refuses an unknown one: license-activator.php, trial-activator.php and
// service-sync-usage-stats.php answer HTTP 200 {"status":"invalid","message":"License not found"};
// service-store-link.php answers HTTP 200 {"success":false,"error":...}. Always at once, never a
// 5xx or an empty body (the app would count those as an outage and keep a cached licence).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using StandIns;

namespace LicenseServerStandIn
{
    public sealed class LicenseServer : IDisposable
    {
        private readonly LoopbackHttpServer _http;
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();

        public LicenseServer(int port)
        {
            _http = new LoopbackHttpServer(port, "licence stand-in", Handle);
        }

        public string BaseUrl => _http.BaseUrl;

        /// <summary>The endpoint names asked so far (e.g. "license-activator.php"), oldest first.</summary>
        public IReadOnlyCollection<string> Requests => _requests.ToArray();

        public void Start() => _http.Start();

        public void Dispose() => _http.Dispose();

        private void Handle(HttpListenerContext ctx)
        {
            string endpoint = ctx.Request.Url.AbsolutePath.Trim('/');
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            _requests.Enqueue(endpoint);

            switch (endpoint)
            {
                case "license-activator.php":
                case "trial-activator.php":
                case "service-sync-usage-stats.php":
                    // Form posts: key/email (encrypted), machine, hwid, usage deltas. None matches a licence here.
                    Console.WriteLine($"[licence stand-in] {endpoint} from machine '{LoopbackHttpServer.ParseForm(body)["machine"]}': License not found");
                    Reply(ctx, 200, new { status = "invalid", message = "License not found" });
                    break;

                case "service-store-link.php":
                    // JSON post: { email, receipt, hwid }. No purchase is on record for any receipt.
                    var request = JsonConvert.DeserializeObject<Dictionary<string, object>>(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    object email;
                    request.TryGetValue("email", out email);
                    Console.WriteLine($"[licence stand-in] {endpoint} for '{email}': no purchase found");
                    Reply(ctx, 200, new { success = false, error = "No Microsoft Store purchase was found for this account." });
                    break;

                default:
                    Reply(ctx, 404, new { status = "invalid", message = "Unknown endpoint" });
                    break;
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}

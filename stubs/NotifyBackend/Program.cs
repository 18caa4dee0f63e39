// Stand-in for the push notify backend and for the phone that scans the app's QR code (see NotifyBackend.cs).
//   NotifyBackendStandIn.exe serve [port]                           the backend on 127.0.0.1 (default 47836)
//   NotifyBackendStandIn.exe phone <session_id> [device name] [url] a phone: links itself through the scanned session
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace NotifyBackendStandIn
{
    public static class Program
    {
        public const string DefaultServiceUrl = "http://127.0.0.1:47836/service-app-push-notification.php";

        public static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "serve";
            if (mode == "phone" && args.Length > 1)
            {
                string answer = Scan(args.Length > 3 ? args[3] : DefaultServiceUrl, args[1], args.Length > 2 ? args[2] : "Stand-in Phone");
                Console.WriteLine("[phone stand-in] " + answer);
                return answer.Contains("\"success\"") ? 0 : 1;
            }

            int port = args.Length > 1 ? int.Parse(args[1]) : 47836;
            using (var server = new NotifyBackend(port))
            {
                server.Start();
                Console.WriteLine($"[notify stand-in] listening on {server.ServiceUrl}; Ctrl+C stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }

        /// <summary>What the phone app does with a scanned code: registers itself on the code's session.</summary>
        public static string Scan(string serviceUrl, string sessionId, string deviceName)
        {
            var body = JsonConvert.SerializeObject(new
            {
                session_id = sessionId,
                device_name = deviceName,
                device_type = "android",
                fcm_token = Guid.NewGuid().ToString("N")
            });
            using (var http = new HttpClient())
            {
                var response = http.PostAsync(serviceUrl + "?action=link_qr_session", new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}

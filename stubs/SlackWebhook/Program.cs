// Stand-in for Slack's Incoming Webhooks (see WebhookServer.cs).
//   SlackWebhookStandIn.exe serve [port] [folder] [outages]   the https receiver on 127.0.0.1 (default 47833,
//                                                           folder ./slack-webhook); the first <outages> posts get a 503
//   SlackWebhookStandIn.exe trust [folder]                  trusts its self-signed certificate on this machine
using System;
using System.IO;
using System.Threading;

namespace SlackWebhookStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "serve";
            string folder = Path.GetFullPath(args.Length > 2 || (mode == "trust" && args.Length > 1)
                ? args[mode == "trust" ? 1 : 2] : "slack-webhook");

            if (mode == "trust")
            {
                var cert = WebhookServer.LoadOrCreateCertificate(folder);
                WebhookServer.Trust(cert);
                Console.WriteLine($"[slack stand-in] trusted {cert.Subject} ({cert.Thumbprint}) on this machine.");
                return 0;
            }

            int port = args.Length > 1 ? int.Parse(args[1]) : 47833;
            using (var server = new WebhookServer(port, folder))
            {
                if (args.Length > 3) server.Outages = int.Parse(args[3]);
                server.Start();
                Console.WriteLine($"[slack stand-in] listening on {server.BaseUrl}services/<team>/<bot>/<secret>; posts kept in {server.ReceivedFolder}; Ctrl+C stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}

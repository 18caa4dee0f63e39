// Stand-in for Google's sign-in service and for the user's browser (see SignInServer.cs).
//   GoogleSignInStandIn.exe serve [port] [account]   the sign-in server on 127.0.0.1 (default 47832, user@example.com)
//   GoogleSignInStandIn.exe browse <url>             a browser: opens the sign-in page and follows its redirects
using System;
using System.Net.Http;
using System.Threading;

namespace GoogleSignInStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "serve";
            if (mode == "browse" && args.Length > 1)
            {
                using (var http = new HttpClient())
                {
                    var response = http.GetAsync(args[1]).GetAwaiter().GetResult();
                    Console.WriteLine($"[browser stand-in] {(int)response.StatusCode} {response.RequestMessage.RequestUri}");
                    return response.IsSuccessStatusCode ? 0 : 1;
                }
            }

            int port = args.Length > 1 ? int.Parse(args[1]) : 47832;
            string account = args.Length > 2 ? args[2] : "user@example.com";
            using (var server = new SignInServer(port, account))
            {
                server.Start();
                Console.WriteLine($"[sign-in stand-in] listening on {server.BaseUrl} as {account}; Ctrl+C stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}

// Stand-in for the licence server (see LicenseServer.cs).
//   LicenseServerStandIn.exe [port]   listens on 127.0.0.1 (default 47834); Ctrl+C stops it
using System;
using System.Threading;

namespace LicenseServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 47834;
            using (var server = new LicenseServer(port))
            {
                server.Start();
                Console.WriteLine($"[licence stand-in] listening on {server.BaseUrl}; every licence is refused. Ctrl+C stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}

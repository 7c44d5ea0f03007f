// Starts the licence server stand-in (see LicenseServer.cs): LicenseServer <port> [basePath]
using System;
using System.Threading;

namespace LicenseServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: LicenseServer <port> [basePath]   (listens on http://127.0.0.1:<port><basePath>, basePath defaults to /v40/api/)");
                return 2;
            }
            using (var server = args.Length > 1 ? new LicenseServer(port, args[1]) : new LicenseServer(port))
            {
                server.RequestReceived += (method, path, body) => Console.WriteLine("{0} {1} {2}", method, path, body);
                server.Start();
                Console.WriteLine("Licence server stand-in (always refuses) at {0}activate and {0}renew; Ctrl+C stops it.", server.BaseUrl);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}

// Stand-in for the vendor's web API and the two IP-location services (not the real services):
// starts Server on loopback until Ctrl+C.
// Usage: ApiServer [port (5080)] [data file (apiserver-data.json beside the program)] [store folder (store beside the program)]

using System;
using System.IO;
using System.Threading;

namespace ApiServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "apiserver-data.json");
            string storeFolder = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "store");

            using var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            using var server = Server.Start(port, Path.GetFullPath(dataFile), Path.GetFullPath(storeFolder));
            server.Log = Console.WriteLine;
            Console.WriteLine($"ApiServer on http://localhost:{port}/ (data {Path.GetFullPath(dataFile)}, store {Path.GetFullPath(storeFolder)}); Ctrl+C stops it");
            stopped.Wait();
            return 0;
        }
    }
}

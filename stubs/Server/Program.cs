// Stand-in for the proofing server, which can't be had here: starts ProofingServer and waits.
// Usage: mono Server.exe [prefix [data folder]]   (prefix by default http://localhost:9002/)
using System;
using System.Threading;

namespace Ralmevik.Stubs.Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : ProofingServer.DefaultPrefix;
            using (var server = new ProofingServer(prefix, args.Length > 1 ? args[1] : null))
            {
                server.Start();
                Console.WriteLine($"Proofing stand-in server on {server.Prefix} (REST base {server.BaseAddress}); Ctrl+C stops it.");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}

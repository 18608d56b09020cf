// Stand-in for the assistant backend: starts the HTTP server on the address given (default
// http://127.0.0.1:5080/) and runs until stopped.
using System;
using System.Threading;

namespace PilotBackend
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new BackendServer(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/"))
            {
                server.Start();
                Console.WriteLine("Pilot backend stand-in listening on " + server.Prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

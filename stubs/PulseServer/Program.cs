// Starts the stand-in Pulse server (PulseServer.cs) on its own, for a client other than the example host.
using System;
using System.IO;
using System.Threading;

namespace Pulse.Server
{
    /// <summary>
    /// Runs the stand-in server on its own: PulseServer [--port N] [--data FILE]. It serves until
    /// stopped; without --port it takes a free port.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string Option(string name) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            var dataFile = Option("--data") ?? Path.Combine(AppContext.BaseDirectory, "pulse-data.json");
            using (var server = new PulseServer(dataFile, int.Parse(Option("--port") ?? "0")))
            {
                Console.WriteLine($"Pulse stand-in server on {server.Url} (connection service {server.ConnectionServiceUrl}); Ctrl+C stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }
    }
}

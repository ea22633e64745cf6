// Stand-in for the SCOM Pulse Windows service (not in this repository; it syncs SCOM into the database and carries
// out queued work). Usage: mono ScomService.exe [--db FILE] [--inventory FILE|FOLDER]... [--once]
// --db defaults to PULSE_DB. Each inventory file is loaded once at start; then queued work is carried out every
// second (or once, with --once).
using System;
using System.Threading;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool once = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--db") Db.DatabasePath = args[++i];
                else if (args[i] == "--once") once = true;
            }
            Db.Initialize();
            if (Db.IntegrityFault != null) { Console.Error.WriteLine(Db.IntegrityFault); return 1; }
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--inventory") Console.WriteLine("loaded " + ScomInventory.LoadPath(args[++i]) + " rows from " + args[i]);
            do
            {
                var n = WorkQueue.RunOnce();
                if (n > 0) Console.WriteLine(DateTime.UtcNow.ToString("u") + " completed " + n + " work item(s)");
                if (!once) Thread.Sleep(1000);
            } while (!once);
            return 0;
        }
    }
}

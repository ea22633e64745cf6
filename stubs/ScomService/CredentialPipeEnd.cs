// Stand-in for the service's end of the credential pipe (Pulse.Data.CredentialPipe): it takes deposits of explicit
// account passwords over the local named pipe and holds them in memory only, under their handle, until the queued
// work that names the handle takes them (or they expire after 15 minutes). Nothing is written to disk or to a log.
// Started with the work loop (Work.Admin.cs polls EnsureStarted); the pipe name is CredentialPipe.PipeName.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static class CredentialPipeEnd
    {
        private sealed class Held
        {
            public CredentialPipe.Deposit Deposit;
            public DateTime Until;
        }

        private static readonly ConcurrentDictionary<string, Held> Deposits = new ConcurrentDictionary<string, Held>();
        private static Thread _listener;
        private static string _name;

        /// <summary>Starts listening on this database's pipe once (again when the database, and so the name, changes).</summary>
        public static void EnsureStarted()
        {
            var name = CredentialPipe.PipeName;
            lock (Deposits)
            {
                if (_listener != null && _name == name) return;
                _name = name;
                _listener = new Thread(() => Listen(name)) { IsBackground = true, Name = "credential pipe" };
                _listener.Start();
            }
        }

        /// <summary>The deposit under a handle, removed as it is taken; null when none (never sent, taken or expired).</summary>
        public static CredentialPipe.Deposit Take(string handle)
        {
            Held h;
            if (string.IsNullOrEmpty(handle) || !Deposits.TryRemove(handle, out h)) return null;
            return h.Until > DateTime.UtcNow ? h.Deposit : null;
        }

        private static void Listen(string name)
        {
            while (_name == name)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances))
                    {
                        pipe.WaitForConnection();
                        var line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                        writer.WriteLine(Accept(line));
                    }
                }
                catch (IOException) { }
            }
        }

        private static string Accept(string line)
        {
            CredentialPipe.Deposit d;
            try { d = PulseJson.Deserialize<CredentialPipe.Deposit>(line); }
            catch (Exception) { return "unreadable deposit"; }
            if (d == null || string.IsNullOrEmpty(d.handle) || string.IsNullOrEmpty(d.user) || string.IsNullOrEmpty(d.password)) return "incomplete deposit";
            foreach (var k in Deposits.Keys)
            {
                Held old;
                if (Deposits.TryGetValue(k, out old) && old.Until < DateTime.UtcNow) Deposits.TryRemove(k, out old);
            }
            Deposits[d.handle] = new Held { Deposit = d, Until = DateTime.UtcNow.AddMinutes(15) };
            return "ok";
        }
    }
}

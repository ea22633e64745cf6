using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Pulse.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pulse.Web.Tests
{
    /// <summary>The web app as the README starts it: xsp4 in the web root on a free loopback port, over its own database file.</summary>
    public sealed class WebHost : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string DatabasePath;
        public readonly int Port;
        public readonly HttpClient Client;
        private readonly Process _xsp;

        public WebHost() : this(TempDb()) { }

        /// <summary>The app over the given database file (removed when the app stops).</summary>
        internal WebHost(string databasePath)
        {
            DatabasePath = databasePath;
            var xsp = Path.Combine(Root, ".xsp4");
            // xsp4 is built once into .xsp4 under the root, and later runs reuse it.
            if (!File.Exists(Path.Combine(xsp, "xsp4.exe"))) Run("sh", Path.Combine(Root, "stubs/xsp4-fix/build.sh") + " " + xsp);
            // Port 0 makes the system pick a free port; the listener is stopped so xsp4 can bind
            // that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(xsp, "xsp4.exe") + "\" --address 127.0.0.1 --port " + Port + " --nonstop")
            {
                WorkingDirectory = Path.Combine(Root, "Pulse.Web/src"),
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables["MONO_PATH"] = xsp;
            // PULSE_DB points the app at this host's own database file.
            psi.EnvironmentVariables["PULSE_DB"] = DatabasePath;
            _xsp = Process.Start(psi);
            // Output is read and dropped so that full pipe buffers cannot stall the server.
            _xsp.OutputDataReceived += (s, e) => { }; _xsp.BeginOutputReadLine();
            _xsp.ErrorDataReceived += (s, e) => { }; _xsp.BeginErrorReadLine();
            // Redirects are not followed so tests can check 302 and Location; the long timeout
            // covers the first compile.
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:" + Port + "/"), Timeout = TimeSpan.FromSeconds(120) };
            // The first request compiles the app's start and its views.
            for (var i = 0; i < 600 && !_xsp.HasExited; i++)
            {
                // Any HTTP answer, even 404, means the server is up. Only connection failures are
                // retried, 200 ms apart up to 600 times (about two minutes), and a server that
                // exits ends the wait.
                try { Client.GetAsync("favicon.ico").Wait(); return; }
                catch (AggregateException) { Thread.Sleep(200); }
            }
            throw new InvalidOperationException("xsp4 did not start");
        }

        public HttpResponseMessage Get(string path) { return Client.GetAsync(path).Result; }

        /// <summary>A client signed in through the Windows sign-in stand-in (stubs/WindowsAuth/accounts.txt), sending X-Pulse: 1.</summary>
        public HttpClient As(string user, string password)
        {
            // A separate client keeps these credentials off the shared Client.
            var c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = Client.BaseAddress, Timeout = Client.Timeout };
            c.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password)));
            c.DefaultRequestHeaders.Add("X-Pulse", "1");
            return c;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited.
            try { _xsp.Kill(); _xsp.WaitForExit(5000); } catch (InvalidOperationException) { }
            Client.Dispose();
            // SQLite's WAL mode leaves -wal and -shm files beside the database; File.Delete
            // ignores files that are missing.
            foreach (var f in new[] { DatabasePath, DatabasePath + "-wal", DatabasePath + "-shm" }) File.Delete(f);
        }

        public static string TempDb()
        {
            return Path.Combine(Path.GetTempPath(), "pulse-test-" + Guid.NewGuid().ToString("N") + ".db");
        }

        /// <summary>A fresh database for in-process tests, created from the app's schema.</summary>
        public static void FreshDb()
        {
            // A GUID in each name gives every call its own file.
            Db.DatabasePath = TempDb();
            Db.Initialize();
        }

        private static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) p.WaitForExit();
        }

        private static string FindRoot()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "Pulse.sln"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("Pulse.sln not found above the test folder");
        }
    }
}

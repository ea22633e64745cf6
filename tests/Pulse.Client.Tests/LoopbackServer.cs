using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Pulse.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pulse.Client.Tests
{
    /// <summary>
    /// Plays the connection service and a Pulse server with set answers on 127.0.0.1, for the error
    /// paths the stand-in server never takes. Each test sets its routes; the
    /// connection lookup answers with this server unless a route replaces it.
    /// </summary>
    public static class LoopbackServer
    {
        private static (string path, int status, string body)[] _routes = new (string, int, string)[0];
        public static string LastPath, LastBody, LastAccept;
        public static readonly string Url;

        static LoopbackServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    var path = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var (_, status, reply) = Array.Find(_routes, r => r.path == path);
                    if (reply == null)
                    {
                        (status, reply) = path == "POST /api/connection" ? (200, "{\"web_app_url\":\"" + Url + "\"}") : (404, "{}");
                    }
                    if (path != "POST /api/connection") { LastPath = path; LastBody = body; LastAccept = context.Request.Headers["Accept"]; }
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public static void Routes(params (string path, int status, string body)[] routes)
        {
            _routes = routes;
            LastPath = LastBody = null;
            // App tests point Api at their own server; this one takes it back.
            Api.ConnectionServiceUrl = Url + "api/connection";
        }

        public static async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        }
    }
}

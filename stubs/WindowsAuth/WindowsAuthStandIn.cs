// Stand-in for IIS Windows authentication (not on these machines; Mono's WindowsIdentity throws for User and Groups).
// Built into the web app's bin/ by Pulse.Web/start.sh and the tests, and started with the app through
// PreApplicationStartMethod: it checks HTTP Basic credentials against accounts.txt and sets the request principal
// to DOMAIN\user with the account's groups as roles, so that IsInRole matches SCOM user roles. As IIS does, a request
// without credentials gets 401 with a Basic challenge, except on the anonymous surface the app serves itself (share
// links /s/..., /Brand/Logo and the sign-in pages /SignIn...), where it stays anonymous; a 401 from the app is sent
// with a Basic challenge, as IIS adds its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;

[assembly: PreApplicationStartMethod(typeof(Pulse.Stubs.WindowsAuthStandIn), "Start")]

namespace Pulse.Stubs
{
    public sealed class WindowsAuthStandIn : IHttpModule
    {
        public static void Start()
        {
            Microsoft.Web.Infrastructure.DynamicModuleHelper.DynamicModuleUtility.RegisterModule(typeof(WindowsAuthStandIn));
        }

        /// <summary>accounts.txt beside this assembly's project, or the file PULSE_ACCOUNTS names. One account a line:
        /// DOMAIN\user:password:group1,group2 (# starts a comment).</summary>
        private static Dictionary<string, string[]> Accounts()
        {
            var path = Environment.GetEnvironmentVariable("PULSE_ACCOUNTS");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "accounts.txt");
            var map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var parts = line.Split(new[] { ':' }, 3);
                if (parts.Length >= 2) map[parts[0]] = new[] { parts[1], parts.Length > 2 ? parts[2] : "" };
            }
            return map;
        }

        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += (s, e) => Authenticate(app.Context);
            app.EndRequest += (s, e) =>
            {
                if (app.Context.Response.StatusCode == 401) app.Context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Pulse\"");
            };
        }

        private static void Authenticate(HttpContext ctx)
        {
            var header = ctx.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsAnonymousSurface(ctx.Request.AppRelativeCurrentExecutionFilePath.Substring(1)))
                {
                    ctx.Response.StatusCode = 401;
                    ctx.ApplicationInstance.CompleteRequest();
                }
                return;
            }
            string pair;
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); }
            catch (FormatException) { pair = ""; }
            var colon = pair.IndexOf(':');
            string[] account;
            if (colon > 0 && Accounts().TryGetValue(pair.Substring(0, colon), out account) && account[0] == pair.Substring(colon + 1))
            {
                var name = Accounts().Keys.First(k => k.Equals(pair.Substring(0, colon), StringComparison.OrdinalIgnoreCase));
                var groups = account[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(g => g.Trim()).ToArray();
                ctx.User = new GenericPrincipal(new GenericIdentity(name, "Negotiate"), groups);
                return;
            }
            ctx.Response.StatusCode = 401;
            ctx.ApplicationInstance.CompleteRequest();
        }

        /// <summary>The paths IIS leaves to anonymous authentication: the share route, the logo and the sign-in pages.</summary>
        private static bool IsAnonymousSurface(string path)
        {
            return path.StartsWith("/s/", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/Brand/Logo", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/SignIn", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/SignIn/", StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose() { }
    }
}

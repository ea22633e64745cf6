using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web
{
    /// <summary>The start: routes, the database (created from the schema on first open, then checked) and the trial clock.</summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            var routes = RouteTable.Routes;
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Share links: /s/{slug} opens the shared dashboard (/s/{slug}/{token} for a link share, whose
            // token is the route's); the share pages and their API calls sit below it.
            routes.MapRoute("ShareToken", "s/{slug}/{token}/{controller}/{action}/{id}",
                new { controller = "Share", action = "Dashboard", id = UrlParameter.Optional }, new { token = "[A-Za-z0-9_-]{32,64}" });
            routes.MapRoute("Share", "s/{slug}/{controller}/{action}/{id}",
                new { controller = "Share", action = "Dashboard", id = UrlParameter.Optional });
            routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });

            // The trial starts with the database: only the start that created it writes the trial start.
            if (Db.Initialize()) SettingsRepository.Set("License.TrialStart", Db.Now());
        }

        /// <summary>After Windows authentication: browser sessions, when turned on, decide who the request is. A decision
        /// that throws leaves the request with no identity (SessionAuth.FailClosed).</summary>
        protected void Application_PostAuthenticateRequest()
        {
            try { SessionAuth.OnPostAuthenticate(Context); }
            catch (System.Exception) { SessionAuth.FailClosed(Context); }
        }
    }
}

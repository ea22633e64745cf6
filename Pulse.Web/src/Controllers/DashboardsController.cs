/*
 * Serves dashboard pages: a list of the user's dashboards with sidebar and home marker, a single
 * dashboard, and an editor for a new one. Viewing answers with a 404 page when CanSee rejects the
 * dashboard, redirects an owner's "alerts" dashboard, and otherwise fills ViewBag via
 * PrepareDashboardView. New and viewed dashboards both render the shared "Dashboard" view.
 */
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;
using System;
using System.Web;
using System.Web.Mvc;

namespace Pulse.Web.Controllers
{
    public class DashboardsController : PulseController
    {
        public const string PinnedPref = "dash.pinned";

        public const string HomePref = "dash.home";

        public ActionResult Index()
        {
            ViewBag.Title = "Dashboards";

            var dashboards = Pulse.Data.UserRepository.Dashboards(CurrentUser.Name);

            ViewBag.Sidebar = DashboardSidebar.Load(CurrentUser.Name);

            var home = BuiltInDashboards.HomeOf(CurrentUser.Name, dashboards);
            // An empty string stands in when no home dashboard is found, so the view always gets a
            // string.
            ViewBag.HomeId = home != null ? home.Id.ToString() : "";

            return View(dashboards);
        }

        public ActionResult View(long id, bool edit = false,
                                 string hosts = null, string hours = null)
        {
            var d = Pulse.Data.UserRepository.GetDashboard(id);

            if (!CanSee(d))
            {
                Response.StatusCode = 404;
                // Stops IIS from replacing this 404 response body with its own error page.
                Response.TrySkipIisCustomErrors = true;
                HttpContext.Items["pulse.rendered404"] = true;
                ViewBag.Title = "Dashboard not found";

                return View("NotFound");
            }

            // The owner match ignores case; anyone else who can see an alerts dashboard gets it
            // rendered here.
            if (d.Kind == "alerts" && d.Owner.Equals(
                    CurrentUser.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Redirect(DashboardVm.UrlFor(Url, d, CurrentUser.Name, edit));
            }

            PrepareDashboardView(d, edit, hosts, hours);

            return View("Dashboard");
        }

        public ActionResult New(string template = null)
        {
            ViewBag.Title = "New dashboard";
            ViewBag.CanEdit = true;
            ViewBag.Edit = true;
            // A missing template becomes an empty string, so the view never receives null.
            ViewBag.Template = template ?? "";

            PrepareDashboardPage();

            ViewBag.Dashboard = new DashboardVm
            {
                id = 0,
                name = "New dashboard",
                owner = CurrentUser.Name,
                shared = false,
                layout = new object[0],
                vars = new { items = new object[0] }
            };

            ViewBag.HostScope = new { hosts = new object[0], hostsGroup = 0, hostsLabel = "default", hours = new object[0], historyHours = 0, isDefault = false };

            return View("Dashboard");
        }
    }
}

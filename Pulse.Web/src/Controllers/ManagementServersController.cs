using System;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    public class ManagementServersController : PulseController
    {
        public ActionResult Index(string q = null)
        {
            // Refuses with 403 and the shared Forbidden view unless the user holds the listed
            // grants; the title is set first so that view still has a heading.
            if (!CurrentUser.Grants("ManagementGroupAdministration__Get", "ManagementServer__Get")) { Response.StatusCode = 403; ViewBag.Title = "Management servers"; return View("~/Views/Admin/Forbidden.cshtml"); }
            ViewBag.Title = "Management servers";
            // The server list is narrowed to the read scope for ManagementServer__Get, so the page
            // shows only servers this user may see.
            ViewBag.Servers = AdminRepository.InfrastructureServers(AdministrationReadScope("ManagementServer__Get"));
            // A missing search term becomes an empty string so the view never gets null.
            ViewBag.Query = q ?? "";
            ViewBag.CanRefresh = CurrentUser.MayQueue("RefreshAdmin");
            ViewBag.CatalogSync = Db.Fmt(ServiceStatus.Read().CatalogLastSync);
            return View();
        }
    }
}

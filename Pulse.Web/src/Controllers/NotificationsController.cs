/*
 * Renders the notifications page, answering users refused by CanOpenNotifications with the admin
 * Forbidden view, otherwise passing group ids, names and the formatted catalog sync time to the
 * view.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    public class NotificationsController : PulseController
    {
        public ActionResult Index()
        {
            ViewBag.Title = "Notifications";
            // Setting the status code makes the Forbidden view go out as a 403 rather than a
            // normal 200 page.
            if (!CanOpenNotifications(CurrentUser)) { Response.StatusCode = 403; return View("~/Views/Admin/Forbidden.cshtml"); }
            ViewBag.Groups = ObjectRepository.Groups(true).Select(g => new { id = g.Id, name = g.DisplayName }).ToList();
            ViewBag.CatalogSync = Db.Fmt(ServiceStatus.Read().CatalogLastSync);
            return View();
        }
    }
}
